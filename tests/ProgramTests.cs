using System.Diagnostics;
using System.Reflection;
using Xunit;

// Each test runs the built executable as a process, the way a setup script starts it.
public class ProgramTests : IDisposable
{
    private static readonly string ProgramDir = typeof(ProgramTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "ProgramDir").Value!;
    private static readonly string Exe = Path.Combine(ProgramDir, "Program.exe");

    private readonly string temp = Directory.CreateTempSubdirectory().FullName;

    private string Desktop => Path.Combine(temp, "desktop");
    private string Data => Path.Combine(temp, "data");
    private string Shortcut => Path.Combine(Desktop, "EMDoc.url");

    public void Dispose()
    {
        Directory.Delete(temp, true);
    }

    // Off Windows the program runs under mono, with the kernel32 stand-in preloaded.
    private static Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono");
        if (!OperatingSystem.IsWindows())
        {
            info.ArgumentList.Add(exe);
            info.Environment["LD_PRELOAD"] = Path.Combine(ProgramDir, "libkernel32.so");
        }
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        return Process.Start(info)!;
    }

    private int RunSilent(string exe, params string[] args)
    {
        using Process program = Start(exe, [.. args, "--silent", "--desktop=" + Desktop, "--data=" + Data]);
        program.WaitForExit();
        return program.ExitCode;
    }

    // A search fails when a window closes as it is read (BadWindow), so xdotool is run again.
    private static void Xdotool(params string[] args)
    {
        for (int run = 1; ; run++)
        {
            using Process xdotool = Process.Start("xdotool", args);
            Assert.True(xdotool.WaitForExit(60000), "xdotool " + string.Join(" ", args));
            if (xdotool.ExitCode == 0 || run == 5)
            {
                Assert.Equal(0, xdotool.ExitCode);
                return;
            }
        }
    }

    [Theory]
    [InlineData("--url=https%3A%2F%2Fapp.test%2FEMDoc%2F%3Fa%3Db%20c", "https://app.test/EMDoc/?a=b c")]
    [InlineData("  http://app.test/EMDoc  ", "http://app.test/EMDoc")]
    public void AddressOnCommandLineWritesShortcutAndIcon(string argument, string url)
    {
        Assert.Equal(0, RunSilent(Exe, "ftp://first.test/", argument, "http://second.test/"));

        string icon = Path.Combine(Data, "EMDocShortcut.ico");
        Assert.Equal(
            "[InternetShortcut]\r\nURL=" + url + "\r\nIconFile=" + icon + "\r\nIconIndex=0\r\n",
            File.ReadAllText(Shortcut));
        Assert.Equal(
            File.ReadAllBytes(Path.Combine(ProgramDir, "../../../EMDocShortcut.ico")),
            File.ReadAllBytes(icon));
    }

    [Theory]
    // The target query value of HostUrl comes before ReferrerUrl.
    [InlineData(
        "ReferrerUrl=https://ref.test/EMDoc/x.aspx\r\nHostUrl=https://dl.test/f.exe?target=https%3A%2F%2Fapp.test%2FEMDoc%2F",
        "https://app.test/EMDoc/")]
    // A line break inside the target value stays inside the URL line.
    [InlineData("HostUrl=https://dl.test/f.exe?target=https%3A%2F%2Fapp.test%2F%0AIconFile%3Dx", "https://app.test/%0AIconFile=x")]
    // ReferrerUrl's application root: the path cut after /EMDoc, else the bare authority.
    [InlineData(
        "HostUrl=https://dl.test/EMDoc/f.exe\nReferrerUrl=https://ref.test:8443/emdoc/pagini/x.aspx?a=1",
        "https://ref.test:8443/emdoc")]
    [InlineData("ReferrerUrl=https://ref.test/pagini/x.aspx", "https://ref.test")]
    [InlineData("HostUrl=https://dl.test/EMDoc/setup/f.exe", "https://dl.test/EMDoc")]
    public void AddressFromZoneData(string zone, string url)
    {
        string exe = Path.Combine(temp, "Program.exe");
        File.Copy(Exe, exe);
        File.WriteAllText(exe + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n" + zone + "\r\n");

        Assert.Equal(0, RunSilent(exe));
        Assert.Equal("URL=" + url, File.ReadAllLines(Shortcut)[1]);
    }

    [Theory]
    [InlineData("http://typed.test/EMDoc", 0)]
    [InlineData("typed.test", 2)]
    public void AsksForAddressWhenNoneIsFound(string answer, int exitCode)
    {
        using Process program = Start(Exe, "--desktop=" + Desktop, "--data=" + Data);

        // Types the answer into the input box, then closes the information or warning box. Each
        // box is given a second after it shows, or the keys may come before it takes them.
        Xdotool("search", "--sync", "--onlyvisible", "--name", "^Creare shortcut EMDoc$",
            "mousemove", "--window", "%1", "20", "20", "sleep", "1", "type", answer);
        Xdotool("key", "Return");
        Xdotool("search", "--sync", "--onlyvisible", "--name", "^EMDoc$",
            "mousemove", "--window", "%1", "20", "20", "sleep", "1", "key", "Return");

        Assert.True(program.WaitForExit(60000));
        Assert.Equal(exitCode, program.ExitCode);
        Assert.Equal(exitCode == 0, File.Exists(Shortcut));
    }

    [Theory]
    [InlineData()]
    [InlineData("ftp://files.test/EMDoc")]
    public void SilentWithoutValidAddressExitsWithTwo(params string[] args)
    {
        Assert.Equal(2, RunSilent(Exe, args));
        Assert.False(File.Exists(Shortcut));
    }

    [Theory]
    [InlineData("desktop")]
    [InlineData("data")]
    public void FolderThatIsAFileExitsWithOne(string folder)
    {
        File.WriteAllText(Path.Combine(temp, folder), string.Empty);

        Assert.Equal(1, RunSilent(Exe, "http://app.test/EMDoc"));
    }
}
