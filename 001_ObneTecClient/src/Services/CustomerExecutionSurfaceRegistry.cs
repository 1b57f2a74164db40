namespace ObneTec.Client.Services;

/// <summary>
/// The execution surfaces this application package holds. An application boundary, not a licence
/// check: a kind that needs a surface the package lacks is not run.
/// </summary>
public sealed class CustomerExecutionSurfaceRegistry
{
    public static class Surfaces
    {
        public const string Automation = "automation";
    }

    private readonly Dictionary<string, Type> _surfaces;

    private CustomerExecutionSurfaceRegistry(Dictionary<string, Type> surfaces) => _surfaces = surfaces;

    /// <summary>This program's surfaces: the native runners that NativeTaskExecutor dispatches to are its automation surface.</summary>
    public static CustomerExecutionSurfaceRegistry Create()
        => new(new Dictionary<string, Type>(StringComparer.Ordinal) { [Surfaces.Automation] = typeof(NativeTaskExecutor) });

    public bool TryGet(string surface, out Type? implementation) => _surfaces.TryGetValue(surface, out implementation);
}

public static class CustomerExecutionSurfaceBoundary
{
    public const string AutomationMessage = "应用边界：本客户应用包不含自动化执行面，此任务不会运行；可改用「导入结果」导入已有结果。";
}
