/*
 * Sends signed-in requests to a cloud business API and turns the JSON replies into results or
 * BusinessApiException values. These cover client config, chat, image and video generation, call
 * statistics and image rehosting. Public methods build an identity payload with Identity and check
 * the cached config with ReadyAsync. Paid generation goes through SubmitAsync, which handles
 * session-recovery and backend_failure retries; SubmitBytesAsync then posts once and polls any
 * async task in CompleteTaskAsync. Every POST passes through PostAsync, which picks the relay base
 * or the instance's own base using a preference flag shared by all instances. The exceptions it
 * raises carry a request state (NotSent, Rejected, OutcomeUnknown), so callers can tell whether a
 * resubmit could repeat a charge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services;
public sealed partial class BusinessApi : IDisposable
{
    /// <summary>
    /// Model list entry; ChatModelsAsync fills Name with Model when the server sends no name, so
    /// Name is never empty for a listed entry.
    /// </summary>
    public sealed record BusinessChatModelInfo(string Name, string Model, string Kind);
    // OBNETEC_BUSINESS_BASE points both channels at another AI service (the stand-in, say).
    private static readonly string? BaseOverride=Environment.GetEnvironmentVariable("OBNETEC_BUSINESS_BASE") is {Length:>0} b?b:null;
    private static readonly Uri Primary=new(BaseOverride??"https://www.service.example/api/");
    private static readonly Uri Relay=new(BaseOverride??"https://api.service.example/hkapi/");
    /// <summary>
    /// Unlike Primary and Relay, this base ignores the environment override.
    /// </summary>
    private static readonly Uri DirectBase=new("https://api.service.example/hkapi/");
    // 直连通道校验证书时使用的域名。
    private const string DirectHost="api.service.example";
    /// <summary>
    /// Guards the one-time creation of the process-wide direct client below.
    /// </summary>
    private static readonly object _directLock=new();
    private static HttpClient? _directHttp;
    /// <summary>
    /// Double-checked lazy creation: the fast path returns without locking, and the second null
    /// check inside the lock keeps two racing callers from each building a client.
    /// </summary>
    private static HttpClient DirectHttp{get{if(_directHttp is not null) return _directHttp;
        lock(_directLock){ if(_directHttp is not null) return _directHttp;
            // 不设 HttpClient 级超时：等待上限由每个请求自己的取消令牌控制。
            _directHttp=new HttpClient(DirectConnectHandler.Create(DirectHost)){Timeout=Timeout.InfiniteTimeSpan}; }
        return _directHttp; }}
    /// <summary>
    /// Both providers are called on every request rather than once, so a session refreshed by
    /// recovery is picked up by later payloads.
    /// </summary>
    private readonly Func<string> _session;
    private readonly Func<string> _machine;
    private readonly HttpClient _http;
    private readonly BusinessChannel _channel;
    private readonly Uri _baseUri;
    private readonly string _version;
    /// <summary>
    /// Static, so session recovery is serialized across every BusinessApi instance; concurrent
    /// unauthorized submits queue here instead of each refreshing the session.
    /// </summary>
    private static readonly SemaphoreSlim _recoveryGate=new(1,1);
    /// <summary>
    /// Shared by all instances and only changed inside PostAsync: set false after the relay fails
    /// to send or times out, and set true again after a primary send is interrupted.
    /// </summary>
    private static volatile bool _preferDirectRelayForUpload=true;
    // 图像/视频上行（base64，常 1–20MB）优先走直连中转通道；直连发不出或超时后，
    // 本进程后续请求改走主站；主站上行中断时再切回直连。重启可重新探测。
    internal const string ProxyHint="（若你正挂着代理/VPN/加速器：请把 service.example 加入直连规则再试）";
    /// <summary>
    /// Walks the whole inner-exception chain and returns at the first message containing one of
    /// three send-abort phrases, ignoring case; a null message counts as empty. For example, an
    /// inner IOException reading "Unable to write data to the transport connection" makes this
    /// true.
    /// </summary>
    internal static bool IsRequestBodySendFailure(HttpRequestException ex)
    {
        // 只认明确的发送中断/上行通道中止消息，沿异常链逐层检查。
        for(Exception? current=ex;current is not null;current=current.InnerException)
        {
            var message=current.Message??"";
            if(message.Contains("copying content to a stream",StringComparison.OrdinalIgnoreCase)
                ||message.Contains("Unable to write data to the transport connection",StringComparison.OrdinalIgnoreCase)
                ||message.Contains("The request was aborted",StringComparison.OrdinalIgnoreCase))return true;
        }
        return false;
    }
    // 连接建立阶段（握手或网络层）失败：请求尚未发出。
    internal static bool IsConnectPhaseFailure(HttpRequestException ex)
    {
        for(Exception? current=ex;current is not null;current=current.InnerException)
        {
            if(current is AuthenticationException)
                return true;
            if(current is not SocketException socketError)
                continue;
            return socketError.SocketErrorCode switch
            {
                SocketError.NetworkDown or
                SocketError.NetworkUnreachable or
                SocketError.ConnectionRefused or
                SocketError.HostDown or
                SocketError.HostUnreachable or
                SocketError.HostNotFound or
                SocketError.TryAgain or
                SocketError.NoData=>true,
                _=>false
            };
        }
        return false;
    }
    // 本轮云端后端全链不可用时的内部复核次数（不影响上传上限、不触及计费/任务语义）。
    private const int BackendFailureRetries=2;
    /// <summary>
    /// Host-supplied hook that refreshes the login and reports success; SubmitAsync calls it only
    /// when the session provider still returns the rejected token or an empty one.
    /// </summary>
    public static Func<CancellationToken,Task<bool>>? SessionRecovery{get;set;}
    /// <summary>
    /// The provider prefers the app's current token only when the same non-empty username is signed
    /// in with a non-empty token; otherwise it falls back to the token captured in user when this
    /// instance was built.
    /// </summary>
    public BusinessApi(UserContext user,BusinessChannel channel=BusinessChannel.Primary):this(()=>
        {
            var current=App.CurrentUser;
            return current is not null&&current.SessionToken.Length>0
                &&current.Username.Length>0&&current.Username==user.Username
                ? current.SessionToken:user.SessionToken;
        },channel){}
    public BusinessApi(Func<string> sessionProvider,BusinessChannel channel=BusinessChannel.Primary,Func<string>? machineCodeProvider=null,string? clientVersion=null)
    {
        // Defaults: machine code comes from OnlineApi and the version string is fixed unless
        // supplied.
        _session=sessionProvider??throw new ArgumentNullException(nameof(sessionProvider));_machine=machineCodeProvider??(()=>OnlineApi.MachineCode);_version=clientVersion??"2.1.470";
        // Any enum value other than Primary or Relay fails here rather than at request time.
        _channel=channel;_baseUri=channel switch{BusinessChannel.Primary=>Primary,BusinessChannel.Relay=>Relay,_=>throw new ArgumentOutOfRangeException(nameof(channel))};
        var pinnedHost=_baseUri.Host;
        // Each instance owns its handler. Redirects, cookies and proxies are off, and pooled
        // connections are recycled after 110 seconds.
        _http=new HttpClient(new SocketsHttpHandler{
            // 服务器返回的任何 3xx 都不自动跟随；业务请求不得暗中改变 API 类型或路径。
            AllowAutoRedirect=false,UseCookies=false,UseProxy=false,Proxy=null,
            PooledConnectionIdleTimeout=TimeSpan.FromSeconds(20),PooledConnectionLifetime=TimeSpan.FromSeconds(110),
            SslOptions=new SslClientAuthenticationOptions
            {
                CertificateRevocationCheckMode=X509RevocationMode.Online,
                RemoteCertificateValidationCallback=(_,cert,chain,errors)=>
                {
                    // Certificate checks go through RequestSigner with a throwaway GET for the
                    // channel's base host, so validation is keyed to that host and not to whatever
                    // request triggered the handshake.
                    using var originRequest=new HttpRequestMessage(HttpMethod.Get,new UriBuilder(Uri.UriSchemeHttps,pinnedHost).Uri);
                    return RequestSigner.ValidateServerCertificate(originRequest,cert is null?null:new X509Certificate2(cert),chain,errors);
                }
            }
        }){Timeout=Timeout.InfiniteTimeSpan};
    }
    /// <summary>
    /// Cache key for the config. Because base URI, session, machine code and version all feed it, a
    /// new login or channel gets its own cached configuration.
    /// </summary>
    internal static ClientConfigIdentity ConfigIdentity(BusinessChannel channel,string session,string machine,string version)
    {
        var base_=channel switch{BusinessChannel.Primary=>Primary,BusinessChannel.Relay=>Relay,_=>throw new ArgumentOutOfRangeException(nameof(channel))};
        return ClientConfigIdentity.Create(base_.AbsoluteUri,session,machine,version);
    }
    public Task<BusinessConfiguration> GetClientConfigAsync(bool force=false,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Session and machine are read once here so the cache key and the loader's request agree.
        var session=_session();
        var machine=_machine();
        return ClientConfigurationCache.GetAsync(ConfigIdentity(_channel,session,machine,_version),force,async ct=>
        {
            var payload=new Dictionary<string,object?>{["client_version"]=_version};
            // Free call with a 45-second limit; its failures are classed as Rejected by EnsureOk.
            var root=await PostAsync("client_config",Serialize(payload),TimeSpan.FromSeconds(45),paid:false,ct).ConfigureAwait(false);
            EnsureOk(root,paid:false);
            // SafeConfig strips unknown fields before the configuration object is built.
            return new BusinessConfiguration(SafeConfig(root));
        },cancellationToken);
    }
    public async Task<string> FetchPromptAsync(string key,string fallback="",bool force=false,CancellationToken cancellationToken=default)
        =>(await GetClientConfigAsync(force,cancellationToken).ConfigureAwait(false)).Prompt(key,fallback);
    public async Task<BusinessChatResult> ChatAsync(
        IEnumerable<BusinessChatMessage> messages,
        string kind="text",
        string function="promptgen",
        int? generationTimeoutSeconds=null,
        TimeSpan? httpTimeout=null,
        IReadOnlyDictionary<string,object?>? extra=null,
        IProgress<string>? progress=null,
        CancellationToken cancellationToken=default,
        bool retryOnBackendFailure=true)
    {
        // "vision" becomes "multimodal" before validation; the Chinese alias is accepted as is.
        if(kind=="vision")kind="multimodal";
        if(kind is not("text" or "multimodal" or "多模态")) throw NotSent("聊天类型只能为 text 或 multimodal（vision 别名）。","invalid_kind");
        // A non-text kind only changes the function when the caller left the default promptgen; an
        // explicit function is kept.
        if(kind!="text"&&function=="promptgen")function="vision";
        // Identity runs before any network call, so a missing login fails as NotSent.
        var payload=Identity();
        var cfg=await ReadyAsync(cancellationToken).ConfigureAwait(false);
        // Without an explicit value the config's proxy timeout is used, and it must still fall
        // within 1–3600 seconds.
        var budget=Budget(generationTimeoutSeconds??cfg.ProxyTimeoutSeconds);
        var array=messages.Select(m=>new{role=m.Role,content=m.Content}).ToArray();
        if(array.Length==0) throw NotSent("聊天消息不能为空。","invalid_messages");
        payload["kind"]=kind;payload["messages"]=array;payload["func"]=function;payload["timeout"]=budget;
        // The billing reference is attached only when the ambient scope has one.
        var taskRef=BillingScope.CurrentRef;if(taskRef.Length>0)payload["task_ref"]=taskRef;
        if(extra is not null)payload["extra"]=extra;
        // The wait is at least max(budget+60, 300) seconds: a 600-second budget gives 660, a
        // 120-second budget gives 300. Passing false for retryOnBackendFailure leaves two loop
        // attempts, used only for session recovery.
        var root=await SubmitAsync(payload,WaitTimeout(httpTimeout,Math.Max(budget+60,300)),progress,cancellationToken,backendRetries:retryOnBackendFailure?BackendFailureRetries:0).ConfigureAwait(false);
        var text=String(root,"content");
        if(text.Length==0) text=String(root,"text");
        // An empty reply is OutcomeUnknown because the paid request was accepted and may have been
        // charged.
        if(text.Length==0) throw Unknown("未返回聊天内容；不自动重提。","empty_chat_response");
        return new BusinessChatResult(text,String(root,"model_used"),Integer(root,"model_id"));
    }
    public async Task<IReadOnlyList<BusinessChatModelInfo>> ChatModelsAsync(CancellationToken cancellationToken=default)
    {
        var payload=new Dictionary<string,object?>();
        // Copies the identity fields into a fresh dictionary used as the whole request body.
        foreach(var (key,value) in Identity())
            payload[key]=value;
        var root=await PostAsync("chat_models",Serialize(payload),TimeSpan.FromSeconds(25),paid:false,cancellationToken).ConfigureAwait(false);
        EnsureOk(root,paid:false);
        var models=new List<BusinessChatModelInfo>();
        if(root.TryGetProperty("models",out var raw)&&raw.ValueKind==JsonValueKind.Array)
        {
            foreach(var item in raw.EnumerateArray())
            {
                if(item.ValueKind!=JsonValueKind.Object)continue;
                var modelName=item.TryGetProperty("name",out var n)?n.GetString()??"":"";
                var model=item.TryGetProperty("model",out var m)?m.GetString()??"":"";
                var kind=item.TryGetProperty("kind",out var k)?k.GetString()??"":"";
                // Entries without a model string are skipped.
                if(model.Length>0)models.Add(new BusinessChatModelInfo(modelName.Length>0?modelName:model,model,kind));
            }
        }
        return models;
    }

    public async Task<BusinessImageResult> GenerateImagesAsync(
        string prompt,
        IEnumerable<string>? referenceImages=null,
        string aspectRatio="1024x1024",
        string function="replace",
        int generationTimeoutSeconds=300,
        TimeSpan? httpTimeout=null,
        IProgress<string>? progress=null,
        CancellationToken cancellationToken=default)
    {
        if(string.IsNullOrWhiteSpace(prompt))throw NotSent("图像提示词不能为空。","invalid_prompt");
        var payload=Identity();
        var cfg=await ReadyAsync(cancellationToken).ConfigureAwait(false);
        var budget=Budget(generationTimeoutSeconds);
        // References are shrunk or checked against the per-image and per-request KB caps from the
        // config before anything is sent.
        var prepared=await BusinessImages.PrepareReferencesAsync(referenceImages??Array.Empty<string>(),cfg.UploadImageCapKb,cfg.UploadRequestCapKb,cancellationToken).ConfigureAwait(false);
        payload["kind"]="image";payload["prompt"]=prompt;payload["image_paths"]=prepared.Images;
        // Any function outside the three allowed values quietly becomes replace.
        payload["aspect_ratio"]=aspectRatio;payload["func"]=function is "replace" or "random" or "default_image"?function:"replace";
        payload["timeout"]=budget;
        var taskRef=BillingScope.CurrentRef;if(taskRef.Length>0)payload["task_ref"]=taskRef;
        var requestBody=Serialize(payload);
        // The check runs on the serialized body, so it counts base64 overhead. A cap of 8000 KB
        // allows 8,192,000 bytes; a larger body fails as NotSent.
        if(requestBody.Length>cfg.UploadRequestCapKb*1024)throw NotSent("图像数据超出上限，尚未发送。","image_request_too_large");
        // Wait is max(budget+120, 420) seconds; the default 300-second budget gives 420.
        var root=await SubmitAsync(payload,WaitTimeout(httpTimeout,Math.Max(budget+120,420)),progress,cancellationToken,backendRetries:BackendFailureRetries).ConfigureAwait(false);
        // Upload sizes are returned beside the URLs so callers can report what was sent.
        return new BusinessImageResult(ImageUrls(root),String(root,"model_used"),Integer(root,"model_id"),prepared.TotalBytes,prepared.MaxBytes,requestBody.Length);
    }

    public async Task<BusinessImageDownloadBatch> GenerateAndDownloadImagesAsync(
        string prompt,
        string outputDirectory,
        IEnumerable<string>? referenceImages=null,
        string aspectRatio="1024x1024",
        string function="replace",
        int generationTimeoutSeconds=300,
        TimeSpan? httpTimeout=null,
        IProgress<string>? progress=null,
        CancellationToken cancellationToken=default)
    {
        var result=await GenerateImagesAsync(prompt,referenceImages,aspectRatio,function,generationTimeoutSeconds,httpTimeout,progress,cancellationToken).ConfigureAwait(false);
        // Downloads only start after generation succeeds; a generation exception skips the
        // download.
        return await BusinessImages.DownloadAsync(result.Images,outputDirectory,cancellationToken:cancellationToken).ConfigureAwait(false);
    }

    public async Task<BusinessVideoResult> GenerateVideoAsync(
        string prompt,
        IEnumerable<string>? images=null,
        IEnumerable<string>? audios=null,
        int duration=5,
        string resolution="768p",
        string aspectRatio="portrait",
        int generationTimeoutSeconds=600,
        TimeSpan? httpTimeout=null,
        IProgress<string>? progress=null,
        CancellationToken cancellationToken=default)
    {
        // Duration must be at least 1; resolution and aspect ratio are not checked locally.
        if(string.IsNullOrWhiteSpace(prompt)||duration<1)throw NotSent("视频提示词和时长无效。","invalid_video_parameters");
        var payload=Identity();
        // The config is only used as a gate here; its upload caps are not applied to video media.
        await ReadyAsync(cancellationToken).ConfigureAwait(false);
        var budget=Budget(generationTimeoutSeconds);
        payload["kind"]="video";payload["prompt"]=prompt;payload["duration"]=duration;payload["resolution"]=resolution;
        payload["aspect_ratio"]=aspectRatio;
        payload["images"]=await BusinessImages.EncodeMediaAsync(images,false,cancellationToken).ConfigureAwait(false);
        // The boolean marks the audio list, so the same encoder handles both media kinds.
        payload["audios"]=await BusinessImages.EncodeMediaAsync(audios,true,cancellationToken).ConfigureAwait(false);
        payload["timeout"]=budget;
        // Wait is max(budget+120, 720) seconds; the default 600-second budget gives 720.
        var root=await SubmitAsync(payload,WaitTimeout(httpTimeout,Math.Max(budget+120,720)),progress,cancellationToken,backendRetries:BackendFailureRetries).ConfigureAwait(false);
        var url=String(root,"url");
        // Falls back to the first element of urls when url is missing, but only if that element is
        // a string.
        if(url.Length==0&&root.TryGetProperty("urls",out var urls)&&urls.ValueKind==JsonValueKind.Array&&urls.GetArrayLength()>0&&urls[0].ValueKind==JsonValueKind.String)url=urls[0].GetString()??"";
        // Only an absolute https address with no user info is returned; anything else is
        // OutcomeUnknown since the job may have run.
        if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length!=0)
            throw Unknown("未返回有效的视频地址；不自动重提。","invalid_video_response");
        return new BusinessVideoResult(url,String(root,"model_used"),Integer(root,"model_id"));
    }

    public async Task ReportCallAsync(string functionKey,string functionName="",CancellationToken cancellationToken=default)
    {
        if(string.IsNullOrWhiteSpace(functionKey))throw NotSent("功能标识不能为空。","invalid_function");
        var payload=Identity();
        payload["func_key"]=functionKey;payload["func_name"]=functionName;
        // The date uses local time in invariant yyyy-MM-dd form.
        payload["date"]=DateTime.Now.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
        EnsureOk(await PostAsync("call_stat",Serialize(payload),TimeSpan.FromSeconds(10),paid:false,cancellationToken).ConfigureAwait(false),paid:false);
    }

    public async Task<string> RehostImageAsync(string url,CancellationToken cancellationToken=default)
    {
        if(string.IsNullOrWhiteSpace(url))throw NotSent("缺少图片地址。","invalid_payload");
        var payload=Identity();payload["url"]=url;
        var root=await PostAsync("img_rehost",Serialize(payload),TimeSpan.FromSeconds(60),paid:false,cancellationToken).ConfigureAwait(false);
        EnsureOk(root,paid:false);
        // Returns an empty string when the reply has no string url; no further check is applied.
        return String(root,"url");
    }

    private async Task<BusinessConfiguration> ReadyAsync(CancellationToken ct)
    {
        var cfg=await GetClientConfigAsync(cancellationToken:ct).ConfigureAwait(false);
        if(!cfg.ProxyEnabled)throw NotSent("云端模型代理已关闭，功能暂不可用。","proxy_disabled");
        // A positive comparison means the server's minimum is newer than this client; an empty
        // minimum skips the check.
        if(cfg.MinimumVersion.Length>0&&OnlineApi.CompareVersions(cfg.MinimumVersion,_version)>0)
            throw NotSent("客户端版本过低，请更新客户端。","client_version_too_old");
        return cfg;
    }
    private Dictionary<string,object?> Identity()
    {
        string session=_session();
        // Throws before building the payload, so no request leaves without a session.
        if(string.IsNullOrWhiteSpace(session))
            throw NotSent("请先登录。","unauthorized");

        string machineCode=_machine();
        // A new dictionary each call, so callers can add keys without touching other requests.
        return new Dictionary<string,object?>
        {
            ["session_token"]=session,
            ["device_code"]=machineCode,
            ["device_sig"]=OnlineApi.DeviceSig,
            ["client_version"]=_version
        };
    }
    private async Task<JsonElement> SubmitAsync(Dictionary<string,object?> payload,TimeSpan timeout,IProgress<string>? progress,CancellationToken ct,int backendRetries=BackendFailureRetries)
    {
        // 只自动复核服务端返回的 backend_failure（本轮未出图、未扣积分），
        // 退避 3s/10s 后用同一份请求内容再提一次。
        BusinessApiException? lastBackendFailure=null;
        var backendRetried=0;
        // Attempt count is 2 plus backendRetries: the extra slot is for one resubmit after session
        // recovery.
        for(var attempt=0;attempt<2+backendRetries;attempt++)
        {
            try{return await SubmitBytesAsync(Serialize(payload),timeout,progress,ct).ConfigureAwait(false);}
            catch(BusinessApiException ex) when(ex.Code=="unauthorized"&&ex.TaskId is null&&attempt==0)
            {
                // 单次原子恢复。
                await _recoveryGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var oldSession=payload["session_token"] as string??"";
                    var currentSession=_session();
                    // If the provider already returns a different non-empty token, another caller
                    // has recovered and the token is simply swapped in; otherwise the hook must
                    // succeed or the original exception is rethrown.
                    if(currentSession.Length==0||string.Equals(currentSession,oldSession,StringComparison.Ordinal))
                    {
                        if(SessionRecovery is not {} recover||!await recover(ct).ConfigureAwait(false)) throw;
                    }
                    // The provider is read again so the payload carries the refreshed token.
                    payload["session_token"]=_session();
                }
                finally{_recoveryGate.Release();}
            }
            catch(BusinessApiException ex) when(ex.Code=="backend_failure"&&backendRetried<backendRetries)
            {
                backendRetried++;
                lastBackendFailure=ex;
                // First retry waits 3 seconds, later ones 10 seconds.
                var backoff=backendRetried==1?3:10;
                AppLog.Write("business-api",$"backend_failure 自动重试 {backendRetried}/{BackendFailureRetries}（服务端本轮未出图、未扣积分），{backoff} 秒后重试。");
                progress?.Report($"云端这一轮没出图，{backoff} 秒后自动重试（{backendRetried}/{BackendFailureRetries}）");
                await Task.Delay(TimeSpan.FromSeconds(backoff),ct).ConfigureAwait(false);
            }
        }
        // Reached only when the loop ends without returning or rethrowing.
        throw lastBackendFailure??new BusinessApiException("登录恢复后提交仍失败。","unauthorized",BusinessRequestState.Rejected);
    }
    private async Task<JsonElement> SubmitBytesAsync(byte[] body,TimeSpan timeout,IProgress<string>? progress,CancellationToken ct)
    {
        // One deadline covers both the submit and all polling, so a long-running task cannot
        // exceed the wait window.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(timeout);
        using var pulseCts=CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        var pulseClock=Stopwatch.StartNew();
        // Progress pulse every 25 seconds with the elapsed time; exceptions from the progress sink
        // are swallowed so reporting cannot fail the request.
        var pulse=Task.Run(async()=>
        {
            while(!pulseCts.IsCancellationRequested)
            {
                try{await Task.Delay(TimeSpan.FromSeconds(25),pulseCts.Token).ConfigureAwait(false);}
                catch{break;}
                try{progress?.Report($"上游仍在生成，已等待 {(int)pulseClock.Elapsed.TotalSeconds} 秒（一次性返回，不会重复提交或重复扣费）");}
                catch{}
            }
        },pulseCts.Token);
        try
        {
            progress?.Report("正在等待云端结果（仅提交一次）");
            // llm_proxy is the paid endpoint; its reply may already be the result or may describe
            // a task to poll.
            var submitted=await PostAsync("llm_proxy",body,timeout,paid:true,deadline.Token).ConfigureAwait(false);
            App.ApplyServerPoints(submitted);
            // Poll identity comes from the bytes actually sent, so polls use the same session as
            // the submit even if the provider changed meanwhile.
            using var sentBody=JsonDocument.Parse(body);
            var signedIdentity=new Dictionary<string,object?>
            {
                ["session_token"]=String(sentBody.RootElement,"session_token"),
                ["device_code"]=String(sentBody.RootElement,"device_code"),
                ["client_version"]=_version
            };
            var root=await CompleteTaskAsync(submitted,signedIdentity,deadline.Token,progress).ConfigureAwait(false);
            EnsureOk(root,paid:true);
            progress?.Report("云端已返回");
            return root;
        }
        catch(OperationCanceledException ex) when(!ct.IsCancellationRequested)
        {throw new BusinessApiException($"等待结果超时；任务可能已执行，请勿自动重提。{ProxyHint}","proxy_timeout",BusinessRequestState.OutcomeUnknown,null,(ex as BusinessApiCancellationException)?.TaskId);}
        catch(OperationCanceledException ex){throw new BusinessApiCancellationException(ct,(ex as BusinessApiCancellationException)?.TaskId);}
        finally{pulseCts.Cancel();try{await pulse.ConfigureAwait(false);}catch{}}
    }
    private async Task<JsonElement> CompleteTaskAsync(JsonElement root,Dictionary<string,object?> pollIdentity,CancellationToken ct,IProgress<string>? progress)
    {
        // The submit reply is checked first; a reply that already holds a result is returned
        // without polling.
        EnsureOk(root,paid:true);var taskId=TaskIdentifier(root);
        if(HasResult(root))return root;
        // With no top-level task id, an id nested under data cannot be polled and fails as
        // OutcomeUnknown; otherwise the reply goes back for the caller to inspect.
        if(taskId.Length==0)
        {
            if(root.TryGetProperty("data",out var nested)&&nested.ValueKind==JsonValueKind.Object&&TaskIdentifier(nested).Length>0)
                throw new BusinessApiException("返回了暂不支持查询的任务；不能自动重提。","poll_protocol_missing",BusinessRequestState.OutcomeUnknown,null,TaskIdentifier(nested));
            return root;
        }
        // TaskField chooses the key name echoed back in POST poll bodies.
        var taskField=TaskField(root);var pollUrl=String(root,"poll_url");var pollMethod=String(root,"poll_method");
        if(pollUrl.Length==0||pollMethod is not("GET"or"POST"))
            throw new BusinessApiException("返回了暂不支持查询的任务；原任务不能自动重提。","poll_protocol_missing",BusinessRequestState.OutcomeUnknown,null,taskId);
        // The poll URL is resolved against this instance's base and must pass SameApi. It must not
        // hit llm_proxy or admin paths or carry session_token or api_key in the query, which keeps
        // a poll from reaching the submit endpoint.
        if(!Uri.TryCreate(_baseUri,pollUrl,out var pollUri)||!SameApi(pollUri)||pollUri.AbsolutePath.Contains("llm_proxy",StringComparison.OrdinalIgnoreCase)||pollUri.AbsolutePath.Contains("/admin",StringComparison.OrdinalIgnoreCase)||Uri.UnescapeDataString(pollUri.Query).Contains("session_token",StringComparison.OrdinalIgnoreCase)||Uri.UnescapeDataString(pollUri.Query).Contains("api_key",StringComparison.OrdinalIgnoreCase))
            throw new BusinessApiException("任务查询地址不安全；已阻止查询和重新提交。","unsafe_poll_url",BusinessRequestState.OutcomeUnknown,null,taskId);
        try
        {
            while(true)
            {
                // The first pass re-checks the submit reply itself; later passes check each poll
                // reply.
                ct.ThrowIfCancellationRequested();EnsureOk(root,paid:true,taskId);
                var status=String(root,"status").ToLowerInvariant();
                // Failure words map to Rejected, while completion words without a result map to
                // OutcomeUnknown.
                if(status is "failed" or "failure" or "error" or "cancelled" or "canceled")throw new BusinessApiException("任务失败或已取消。","task_failed",BusinessRequestState.Rejected,null,taskId);
                if(HasResult(root))return root;
                if(status is "completed" or "complete" or "succeeded" or "success" or "done")throw new BusinessApiException("异步任务已结束但没有返回结果。","task_empty_result",BusinessRequestState.OutcomeUnknown,null,taskId);
                progress?.Report("任务处理中");
                // Polls every 2 seconds, each with its own 60-second limit, until ct cancels.
                await Task.Delay(TimeSpan.FromSeconds(2),ct).ConfigureAwait(false);
                byte[]? pollBody=null;if(pollMethod=="POST"){var query=new Dictionary<string,object?>(pollIdentity){[taskField]=taskId};pollBody=Serialize(query);}
                var next=await RequestAsync(pollUri,pollMethod=="GET"?HttpMethod.Get:HttpMethod.Post,pollBody,TimeSpan.FromSeconds(60),paid:true,ct).ConfigureAwait(false);
                App.ApplyServerPoints(next);
                root=next;
            }
        }
        catch(BusinessApiException ex)when(ex.TaskId is null)
        {throw new BusinessApiException(ex.Message,ex.Code,ex.RequestState,ex.StatusCode,taskId);}
        catch(OperationCanceledException){throw new BusinessApiCancellationException(ct,taskId);}
    }
    /// <summary>
    /// The path must start with the base path. With a base ending /hkapi/, a poll URL of
    /// task/status resolves under it and passes, while an absolute URL on another host or port
    /// fails.
    /// </summary>
    private bool SameApi(Uri uri)=>uri.Scheme==Uri.UriSchemeHttps&&uri.UserInfo.Length==0&&uri.Host.Equals(_baseUri.Host,StringComparison.OrdinalIgnoreCase)&&uri.Port==_baseUri.Port&&uri.AbsolutePath.StartsWith(_baseUri.AbsolutePath,StringComparison.Ordinal);
    /// <summary>
    /// Precedence is task_id, then request_id, then id, matching TaskIdentifier's order.
    /// </summary>
    private static string TaskField(JsonElement root)=>root.TryGetProperty("task_id",out _)?"task_id":root.TryGetProperty("request_id",out _)?"request_id":"id";
    private static string TaskIdentifier(JsonElement root)
    {
        foreach(var name in new[]{"task_id","request_id","id"})
            if(root.TryGetProperty(name,out var value)&&value.ValueKind is JsonValueKind.String or JsonValueKind.Number)return value.ToString();
        return "";
    }
    /// <summary>
    /// An empty urls array does not count as a result.
    /// </summary>
    private static bool HasResult(JsonElement root)=>String(root,"content").Length>0||String(root,"text").Length>0||String(root,"url").Length>0||(root.TryGetProperty("urls",out var urls)&&urls.ValueKind==JsonValueKind.Array&&urls.GetArrayLength()>0);
    private async Task<JsonElement> PostAsync(string endpoint,byte[] body,TimeSpan timeout,bool paid,CancellationToken ct)
    {
        // 优先走直连中转通道；直连发不出或超时后，本进程后续请求改走主站。
        if(_preferDirectRelayForUpload&&_channel==BusinessChannel.Primary)
        {
            try
            {
                AppLog.Write("BusinessApi",$"走直连通道：{endpoint}（{body.Length/1024}KB）");
                var direct=await RequestAsync(new Uri(Relay,endpoint),HttpMethod.Post,body,timeout,paid,ct).ConfigureAwait(false);
                return direct;
            }
            catch(BusinessApiException directFailure)when(directFailure.Code is "transport_send_error"or"request_timeout")
            {
                AppLog.Write("BusinessApi",$"直连通道发不出/超时（{endpoint}，{directFailure.Code}），回退主站再试一次");
                // After this, later requests in the process skip the relay until a primary send is
                // interrupted.
                _preferDirectRelayForUpload=false;
            }
        }
        // The body is sent again with the full timeout, so a relay timeout followed by this call
        // can take up to twice the timeout.
        try{var response=await RequestAsync(new Uri(_baseUri,endpoint),HttpMethod.Post,body,timeout,paid,ct).ConfigureAwait(false);return response;}
        catch(BusinessApiException ex)when(ex.Code=="transport_send_error"&&_channel==BusinessChannel.Primary&&endpoint!="client_config")
        {
            // 主站上行中断时改走直连中转通道重发一次，并恢复优先直连。
            AppLog.Write("BusinessApi","主站上行中断（"+endpoint+"），切换直连中转通道重发一次");
            // Restores relay preference before resending the same body once to the relay.
            _preferDirectRelayForUpload=true;
            var response=await RequestAsync(new Uri(Relay,endpoint),HttpMethod.Post,body,timeout,paid,ct).ConfigureAwait(false);return response;
        }
    }
    private static void EnsureOk(JsonElement root,bool paid,string? taskId=null)
    {
        // 成功响应带 "ok": true。
        if(root.TryGetProperty("ok",out var ok)&&ok.ValueKind==JsonValueKind.True)return;
        var rawCode=String(root,"code");
        // Codes outside 1–64 ASCII letters, digits or underscore, including a missing code, become
        // backend_failure; "rate-limit!" maps to backend_failure.
        var code=Regex.IsMatch(rawCode,"^[a-zA-Z0-9_]{1,64}$")?rawCode:"backend_failure";
        var upstreamStatusValue=Integer(root,"upstream_status_code");
        // 错误文本里出现 413 标记时，按上游 413 处理。
        var rawError=String(root,"error");
        // A standalone 413 in the error text counts, but not 4130 or 1413.
        if(upstreamStatusValue==(int)HttpStatusCode.RequestEntityTooLarge
            ||Regex.IsMatch(rawError,@"(?<!\d)413(?!\d)|request entity too large|payload too large",RegexOptions.IgnoreCase))
            upstreamStatusValue=(int)HttpStatusCode.RequestEntityTooLarge;

        // 登录/授权/封禁/积分问题与 413、429 属于明确拒绝；免费请求的失败也按拒绝处理。
        var rejected=code is "unauthorized" or "license_expired" or "device_banned" or "banned" or "insufficient_points"
            ||upstreamStatusValue is (int)HttpStatusCode.RequestEntityTooLarge or (int)HttpStatusCode.TooManyRequests
            ||!paid;

        // 结构化错误标签 → 稳定的中文展示文案。
        var static_=code switch
        {
            "unauthorized"=>"登录已失效，请重新登录。",
            "license_expired"=>"授权已过期。",
            "device_banned"=>"该设备已被封禁。",
            "banned"=>"该账号已被封禁。",
            "insufficient_points"=>rawError.Length>0?rawError:"积分余额不足，请充值后使用。",
            _=>upstreamStatusValue switch
            {
                (int)HttpStatusCode.RequestEntityTooLarge=>"请求内容过大（413），未被接受。",
                (int)HttpStatusCode.TooManyRequests=>"请求过于频繁（429），请稍后再试。",
                _=>"请求未被接受；不会自动重提，请稍后再试。",
            },
        };

        var message=static_;
        // The tried list is read only to count distinct non-blank names, at most 8; only the count
        // is logged, never the names.
        if(code=="backend_failure"&&root.TryGetProperty("tried",out var tried)&&tried.ValueKind==JsonValueKind.Array)
        {
            var uniqueTried=tried.EnumerateArray()
                .Where(t=>t.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(t.GetString()))
                .Select(t=>t.GetString()!)
                .Distinct(StringComparer.Ordinal)
                .Take(8)
                .ToArray();
            if(uniqueTried.Length>0)
            {
                AppLog.Write("business-api",$"backend_failure 全链不可用：内部通道数量={uniqueTried.Length}；错误码={code} 状态={upstreamStatusValue}");
                message="这一轮云端没出图（本次未扣积分），系统已自动重试仍未成功；多为上游临时抖动，稍后再点一次开始即可。";
            }
        }
        // A status code is attached only when positive, and the task id only when supplied.
        throw new BusinessApiException(message,code,rejected?BusinessRequestState.Rejected:BusinessRequestState.OutcomeUnknown,upstreamStatusValue>0?upstreamStatusValue:null,taskId);
    }
    private static IReadOnlyList<string> ImageUrls(JsonElement root)
    {
        if(!root.TryGetProperty("urls",out var urls)||urls.ValueKind!=JsonValueKind.Array)return Array.Empty<string>();
        var result=new List<string>();
        // Non-string and blank entries are dropped.
        foreach(var item in urls.EnumerateArray())if(item.ValueKind==JsonValueKind.String){var value=item.GetString();if(!string.IsNullOrWhiteSpace(value))result.Add(value);}
        return result;
    }
    private static JsonElement SafeConfig(JsonElement root)
    {
        // 只保留已知字段；未知字段不会进入配置。
        var result=new Dictionary<string,JsonElement>();
        foreach(var name in new[]{"ok","server_domain","llm_proxy_enabled","proxy_timeout","model_loop_call","upload_img_cap_kb","upload_img_request_cap_kb","prompts","knowledge_bases","formulas","role_options","liquid_options","dialect_options","model_order","feature_flags","heartbeat_interval_sec","offline_lock_minutes","min_client_version","knowledge_char_cap"})
            if(root.TryGetProperty(name,out var value))result[name]=value.Clone();
        return JsonSerializer.SerializeToElement(result);
    }
    private static byte[] Serialize(object body)
    {
        // Serialization errors become NotSent invalid_payload, since nothing has left the client
        // yet.
        try{return JsonSerializer.SerializeToUtf8Bytes(body);}
        catch(Exception ex)when(ex is JsonException or NotSupportedException or ArgumentException){throw NotSent("请求无法序列化，尚未发送。","invalid_payload");}
    }
    private static int Budget(int seconds)
    {
        // Range is inclusive: 1 and 3600 pass, 0 and 3601 fail.
        if(seconds is<1 or>3600)throw NotSent("生成预算必须在 1–3600 秒内。","invalid_timeout");
        return seconds;
    }
    private static TimeSpan WaitTimeout(TimeSpan? requested,int minimumSeconds)
    {
        // A null request means exactly the minimum. A requested window below the minimum or above
        // 24 hours fails as NotSent.
        var value=requested??TimeSpan.FromSeconds(minimumSeconds);
        if(value<TimeSpan.FromSeconds(minimumSeconds)||value>TimeSpan.FromHours(24))throw NotSent("HTTP 等待窗口必须覆盖生成预算及回传余量，且不超过 24 小时。","invalid_http_timeout");
        return value;
    }
    /// <summary>
    /// A non-object root, a missing key or a non-string value all yield "".
    /// </summary>
    internal static string String(JsonElement root,string key)=>root.ValueKind==JsonValueKind.Object&&root.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()??"":"";
    /// <summary>
    /// Parses the JSON text of any kind: "413" and 413 both give 413, while 413.0 or true give 0.
    /// </summary>
    internal static int Integer(JsonElement root,string key)=>root.ValueKind==JsonValueKind.Object&&root.TryGetProperty(key,out var value)&&int.TryParse(value.ToString(),out var result)?result:0;
    internal static BusinessApiException NotSent(string message,string code)=>new(message,code,BusinessRequestState.NotSent);
    private static BusinessApiException Unknown(string message,string code)=>new(message,code,BusinessRequestState.OutcomeUnknown);
    /// <summary>
    /// Disposes only this instance's client; the shared direct client stays alive.
    /// </summary>
    public void Dispose()=>_http.Dispose();

    // 响应体的最前非空白字符决定它是否可能是 JSON。不解析、不回显完整内容（响应可能很大），
    // 只取开头一小段用于诊断——让"代理回了 HTML/挑战页"这种情况从"响应格式异常（解析失败）"
    // 变成"服务器回了非 JSON：<!DOCTYPE html…>"，把传输/拦截类问题和服务端格式异常区分开。
    private static bool LooksLikeJson(byte[] bytes,out string head)
    {
        // Empty input returns false with an empty head.
        head="";
        if(bytes.Length==0)return false;
        int i=0;
        while(i<bytes.Length&&(bytes[i]==0x20||bytes[i]==0x0A||bytes[i]==0x0D||bytes[i]==0x09))i++;
        if(i<bytes.Length&&(bytes[i]==0x7B||bytes[i]==0x5B))return true;
        // Decodes at most 200 bytes, which may cut a multibyte character (the decoder substitutes
        // a replacement), then trims and caps the head at 120 characters plus an ellipsis.
        var n=Math.Min(bytes.Length,200);
        head=Encoding.UTF8.GetString(bytes,0,n).Trim();
        if(head.Length>120)head=head[..120]+"…";
        return false;
    }
}
