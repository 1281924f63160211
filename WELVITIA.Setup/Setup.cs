using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using Microsoft.Win32;
using WELVITIA.Tunnel;
using TimeoutException = System.TimeoutException;

internal static class Setup
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    private static readonly string ServiceExecutable = Path.Combine(Root, "service", "WELVITIA.Service.exe");
    private static readonly string AppExecutable = Path.Combine(Root, "app", "WELVITIA.App.exe");
    private static readonly string[] Names = [TunnelController.BrokerServiceName, TunnelController.TunnelServiceName];

    public static void Run(string[] args)
    {
        if (args.Length != 1 || args[0] is not ("--install" or "--stop" or "--remove")) throw new ArgumentException();
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException();
        SafeStorage.RequireInstallRoot(Root);
        foreach (var name in Names) VerifyOwnership(name);
        Stop();
        if (args[0] == "--install") Install();
        else if (args[0] == "--remove") Remove();
        Console.WriteLine("windows_setup_" + args[0][2..] + "_ok");
    }

    private static void VerifyOwnership(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        if (key is null) return;
        var expected = "\"" + ServiceExecutable + "\"" + (name == TunnelController.TunnelServiceName ? " --native" : "");
        if (!string.Equals(key.GetValue("ImagePath") as string, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
    }

    private static void Stop()
    {
        foreach (var process in Process.GetProcessesByName("WELVITIA.App"))
        {
            try
            {
                if (!string.Equals(process.MainModule?.FileName, AppExecutable, StringComparison.OrdinalIgnoreCase)) continue;
                process.Kill();
                if (!process.WaitForExit(15000)) throw new TimeoutException();
            }
            catch (InvalidOperationException) { }
            finally { process.Dispose(); }
        }
        foreach (var name in Names)
        {
            if (!Exists(name)) continue;
            using var controller = new ServiceController(name);
            if (controller.Status == ServiceControllerStatus.StartPending) controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(40));
            controller.Refresh();
            if (controller.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)) controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
        }
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var running = false;
            foreach (var process in Process.GetProcessesByName("WELVITIA.Service"))
            {
                try { if (string.Equals(process.MainModule?.FileName, ServiceExecutable, StringComparison.OrdinalIgnoreCase)) running = true; }
                catch (InvalidOperationException) { }
                finally { process.Dispose(); }
            }
            if (!running) break;
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException();
            Thread.Sleep(100);
        }
    }

    private static void Install()
    {
        foreach (var path in new[] { ServiceExecutable, AppExecutable, Path.Combine(Root, "service", "tunnel.dll"), Path.Combine(Root, "service", "wintun.dll"), Path.Combine(Root, "app", "tunnel.dll") })
            if (!File.Exists(path)) throw new FileNotFoundException();
        SafeStorage.PrepareMachineDirectory(MachineStore.Root);
        MachineStore.Initialize(Exists(TunnelController.BrokerServiceName) && File.Exists(MachineStore.OwnerPath) ? File.ReadAllText(MachineStore.OwnerPath).Trim() : InteractiveOwner());
        foreach (var name in Names)
        {
            var path = "\"" + ServiceExecutable + "\"" + (name == TunnelController.TunnelServiceName ? " --native" : "");
            Sc([Exists(name) ? "config" : "create", name, "binPath=", path, "start=", name == TunnelController.BrokerServiceName ? "auto" : "demand", "obj=", "LocalSystem"]);
            Sc(["sidtype", name, "unrestricted"]);
            Sc(["sdset", name, "D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLCSWLOCRRC;;;IU)"]);
            Sc(["description", name, name == TunnelController.BrokerServiceName ? "VPN-RZ: управление защищённым соединением" : "VPN-RZ: защищённое соединение"]);
            Sc(["failure", name, "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000"]);
        }
        using var controller = new ServiceController(TunnelController.BrokerServiceName);
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    private static void Remove()
    {
        if (File.Exists(MachineStore.OwnerPath))
        {
            var owner = new SecurityIdentifier(File.ReadAllText(MachineStore.OwnerPath).Trim());
            using var runKey = Registry.Users.OpenSubKey($@"{owner.Value}\Software\Microsoft\Windows\CurrentVersion\Run", true);
            if ((runKey?.GetValue("VPN-RZ") as string)?.StartsWith("\"" + AppExecutable + "\"", StringComparison.OrdinalIgnoreCase) == true)
                runKey.DeleteValue("VPN-RZ", false);
        }
        foreach (var name in Names)
        {
            if (!Exists(name)) continue;
            Sc(["delete", name]);
            var watch = Stopwatch.StartNew();
            while (Exists(name)) { if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(); Thread.Sleep(200); }
        }
        foreach (var path in new[] { MachineStore.ConfigPath, MachineStore.ConnectionPath, MachineStore.OwnerPath })
            File.Delete(path);
    }

    private static bool Exists(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        return key is not null;
    }

    private static void Sc(params string[] arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException();
        var readOutput = process.StandardOutput.ReadToEndAsync();
        var readError = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000)) { process.Kill(); throw new TimeoutException(); }
        Task.WaitAll([readOutput, readError]);
        if (process.ExitCode != 0) throw new InvalidOperationException();
    }

    private static string InteractiveOwner()
    {
        var shell = GetShellWindow();
        if (shell == 0) return WindowsIdentity.GetCurrent().User!.Value;
        GetWindowThreadProcessId(shell, out var processId);
        var process = OpenProcess(0x1000, false, processId);
        if (process == 0) throw new InvalidOperationException();
        try
        {
            if (!OpenProcessToken(process, 0x0008, out var token)) throw new InvalidOperationException();
            try { using var identity = new WindowsIdentity(token); return identity.User!.Value; }
            finally { _ = CloseHandle(token); }
        }
        finally { _ = CloseHandle(process); }
    }

    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}
