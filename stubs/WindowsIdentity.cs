// Stand-in for the Windows identity and role check (System.Security.Principal), which throw off
// Windows. Compiled into the test project only; the program uses the real ones. Administrator
// means that the process runs as root.
namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator = 544
}

public sealed class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();

    public void Dispose()
    {
    }
}

public sealed class WindowsPrincipal
{
    public WindowsPrincipal(WindowsIdentity identity)
    {
    }

    public bool IsInRole(WindowsBuiltInRole role) =>
        role == WindowsBuiltInRole.Administrator && Environment.IsPrivilegedProcess;
}
