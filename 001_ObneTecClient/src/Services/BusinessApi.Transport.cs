using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ObneTec.Client.Services;

public sealed partial class BusinessApi
{
    private const long MaxReplyBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The sending half of every call: signs the body as OnlineApi does, sends it, checks the reply's
    /// signature and hands back its JSON for EnsureOk. A failure before the body left is NotSent; a
    /// lost reply to a paid call is OutcomeUnknown, because the server may have run it.
    /// </summary>
    private async Task<JsonElement> RequestAsync(Uri uri,HttpMethod method,byte[]? body,TimeSpan timeout,bool paid,CancellationToken ct)
    {
        using var cts=CancellationTokenSource.CreateLinkedTokenSource(ct);cts.CancelAfter(timeout);
        using var request=new HttpRequestMessage(method,uri);
        if(body is not null){request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}
        RequestSigner.Sign(request,body??Array.Empty<byte>());
        var lost=paid?BusinessRequestState.OutcomeUnknown:BusinessRequestState.Rejected;
        HttpResponseMessage response;
        try{response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cts.Token).ConfigureAwait(false);}
        catch(OperationCanceledException) when(!ct.IsCancellationRequested)
        {throw new BusinessApiException($"请求超时。{ProxyHint}","request_timeout",lost);}
        catch(HttpRequestException ex) when(IsConnectPhaseFailure(ex)||IsRequestBodySendFailure(ex))
        {throw new BusinessApiException($"请求未能发出。{ProxyHint}","transport_send_error",BusinessRequestState.NotSent);}
        catch(HttpRequestException)
        {throw new BusinessApiException($"网络中断，结果未知。{ProxyHint}","transport_error",lost);}
        using(response)
        {
            byte[] bytes;
            try
            {
                await using var stream=await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                bytes=await BusinessImages.ReadLimitedAsync(stream,MaxReplyBytes,cts.Token).ConfigureAwait(false);
            }
            catch(OperationCanceledException) when(!ct.IsCancellationRequested)
            {throw new BusinessApiException($"读取结果超时。{ProxyHint}","request_timeout",lost);}
            catch(Exception ex) when(ex is HttpRequestException or IOException)
            {throw new BusinessApiException($"读取结果中断。{ProxyHint}","transport_error",lost);}
            catch(InvalidDataException)
            {throw new BusinessApiException("响应内容超出上限。","invalid_response",lost,(int)response.StatusCode);}
            if(!LooksLikeJson(bytes,out var head))
                throw new BusinessApiException(head.Length>0?$"服务器回了非 JSON：{head}":$"服务器返回空内容（HTTP {(int)response.StatusCode}）。","invalid_response",response.IsSuccessStatusCode?lost:BusinessRequestState.Rejected,(int)response.StatusCode);
            if(!RequestSigner.VerifyResponse(response,bytes))
                throw new BusinessApiException($"响应签名校验失败。{ProxyHint}","response_signature_invalid",lost,(int)response.StatusCode);
            try
            {
                using var doc=JsonDocument.Parse(bytes);
                var root=doc.RootElement.Clone();
                // An object, whatever the status, goes on to EnsureOk, which reads its code; EnsureOk
                // can't read anything else.
                if(root.ValueKind!=JsonValueKind.Object)
                    throw response.IsSuccessStatusCode
                        ?new BusinessApiException("响应格式异常（不是 JSON 对象）。","invalid_response",lost,(int)response.StatusCode)
                        :new BusinessApiException($"请求未被接受（HTTP {(int)response.StatusCode}）。","http_error",BusinessRequestState.Rejected,(int)response.StatusCode);
                return root;
            }
            catch(JsonException)
            {throw new BusinessApiException("响应格式异常（解析失败）。","invalid_response",lost,(int)response.StatusCode);}
        }
    }
}
