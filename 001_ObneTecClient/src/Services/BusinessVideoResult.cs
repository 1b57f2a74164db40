namespace ObneTec.Client.Services;

/// <summary>商家视频生成结果:视频地址、实际使用的模型名称与模型 ID。</summary>
public sealed record BusinessVideoResult(string Url, string ModelUsed, int ModelId);
