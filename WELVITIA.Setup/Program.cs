using WELVITIA.Tunnel;

try
{
    Setup.Run(args);
}
catch
{
    Console.Error.WriteLine("windows_setup_failed");
    Environment.ExitCode = 1;
}
