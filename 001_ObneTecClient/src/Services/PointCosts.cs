namespace ObneTec.Client.Services;

/// <summary>各组件点数成本,以及透支上限。</summary>
public sealed record PointCosts(int Image, int Text, int Multimodal, int Analysis, int DoubaoWm, int OverdraftLimit);
