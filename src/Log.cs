namespace Aldeto;

/// <summary>
/// Log persistente do launcher (append em launcher.log na pasta do exe).
/// </summary>
internal static class Log
{
    public static void Info(string msg)
    {
        try
        {
            // Falls back to the working directory when the process path is unknown.
            var dir = Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
            // Failures are swallowed so logging can never stop the launcher.
            File.AppendAllText(
                Path.Combine(dir, "launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
        }
        catch { }
    }
}
