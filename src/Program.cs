/*
 * Creates a desktop internet shortcut (.url) to a web application address and copies an icon from
 * the assembly's embedded resources into a data folder for it. The address is taken from the
 * command line first, then from the executable's own Zone.Identifier stream, and finally from an
 * input box unless --silent is given. Exit code 2 means no usable http/https address and 1 means
 * any other failure. In silent mode no dialog is shown at all. --data= and --desktop= override the
 * icon folder and the shortcut folder.
 */
using System;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.VisualBasic;

using Microsoft.Win32.SafeHandles;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Text;

internal static class Program
{
    private const string ProductName = "EMDoc";

    /// <summary>
    /// Win32 access, share and creation values for CreateFile; sharing read, write and delete lets
    /// the stream be opened while other handles hold it.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint ShareRead = 0x00000001;
    private const uint ShareWrite = 0x00000002;
    private const uint ShareDelete = 0x00000004;
    private const uint OpenExisting = 0x00000003;

    /// <summary>
    /// Declared with CharSet.Unicode so the "path:Zone.Identifier" alternate-stream name is passed
    /// as a wide string; a failed open yields an invalid handle, which the caller tests.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);


    [STAThread]
    private static void Main(string[] args)
    {
        // Read before the try block so the catch handler can also honour silent mode.
        bool silent = HasArgument(args, "--silent");

        try
        {
            string url = FindTargetUrl(args);

            if (!IsWebUrl(url))
            {
                if (silent)
                {
                    Environment.ExitCode = 2;
                    return;
                }

                url = Interaction.InputBox(
                    "Introduceti adresa aplicatiei EMDoc:",
                    "Creare shortcut EMDoc",
                    url ?? string.Empty);
            }

            // Checked again because the input box returns an empty string on cancel, or the user
            // may type something that is not an http/https address.
            if (!IsWebUrl(url))
            {
                if (!silent)
                {
                    MessageBox.Show(
                        "Adresa EMDoc nu este valida.",
                        ProductName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                Environment.ExitCode = 2;
                return;
            }

            // IsWebUrl validated the trimmed text, so the stored address is trimmed to match.
            url = url.Trim();
            string dataDir = FindArgumentValue(args, "--data=");
            if (string.IsNullOrEmpty(dataDir))
            {
                dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ProductName);
            }

            Directory.CreateDirectory(dataDir);
            string iconPath = Path.Combine(dataDir, "EMDocShortcut.ico");
            SaveEmbeddedIcon(iconPath);

            string desktopDir = FindArgumentValue(args, "--desktop=");
            if (string.IsNullOrEmpty(desktopDir))
            {
                desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            Directory.CreateDirectory(desktopDir);

            // File.WriteAllText below replaces any existing EMDoc.url in that folder.
            string shortcutPath = Path.Combine(desktopDir, ProductName + ".url");
            // A line break inside the address is written percent-encoded, or it would start another
            // line of the shortcut.
            string content =
                "[InternetShortcut]\r\n" +
                "URL=" + url.Replace("\r", "%0D").Replace("\n", "%0A") + "\r\n" +
                "IconFile=" + iconPath + "\r\n" +
                "IconIndex=0\r\n";

            File.WriteAllText(shortcutPath, content, Encoding.Default);

            if (!silent)
            {
                MessageBox.Show(
                    "Shortcutul EMDoc a fost creat pe Desktop.",
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                MessageBox.Show(
                    "Shortcutul nu a putut fi creat.\r\n\r\n" + ex.Message,
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            // Any exception, including a missing icon resource, ends with exit code 1.
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Only an exact, case-insensitive match counts: "--SILENT" matches, "--silent=1" does not.
    /// </summary>
    private static bool HasArgument(string[] args, string expected)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The first argument with the prefix wins and surrounding quotes are stripped, e.g.
    /// --data="C:\x" gives C:\x; an empty result makes Main use its default folder.
    /// </summary>
    private static string FindArgumentValue(string[] args, string prefix)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string value = args[i] ?? string.Empty;
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring(prefix.Length).Trim('"');
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Precedence: the earliest --url= or bare web address in args, then a target query parameter
    /// of the download URL, then the referrer's application root, then the download URL's root,
    /// else empty.
    /// </summary>
    private static string FindTargetUrl(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string value = args[i] ?? string.Empty;

            if (value.StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(value.Substring("--url=".Length));
            }

            if (IsWebUrl(value))
            {
                return value;
            }
        }

        string zone = ReadZoneIdentifier();
        string hostUrl = ReadZoneValue(zone, "HostUrl");
        string target = ReadTargetQueryValue(hostUrl);
        if (IsWebUrl(target))
        {
            return target;
        }

        string referrerUrl = ReadZoneValue(zone, "ReferrerUrl");
        if (IsWebUrl(referrerUrl))
        {
            return ApplicationRoot(referrerUrl);
        }

        if (IsWebUrl(hostUrl))
        {
            return ApplicationRoot(hostUrl);
        }

        return string.Empty;
    }

    private static string ReadZoneIdentifier()
    {
        try
        {
            // Opens the Zone.Identifier alternate stream of the running executable; when it does
            // not exist, an empty string is returned.
            using (SafeFileHandle handle = CreateFile(
                Application.ExecutablePath + ":Zone.Identifier",
                GenericRead,
                ShareRead | ShareWrite | ShareDelete,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero))
            {
                if (handle == null || handle.IsInvalid)
                {
                    return string.Empty;
                }

                using (FileStream stream = new FileStream(handle, FileAccess.Read))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first line starting with key= (case-insensitive), or empty;
    /// carriage returns are removed first so CRLF content splits into clean lines.
    /// </summary>
    private static string ReadZoneValue(string data, string key)
    {
        if (string.IsNullOrEmpty(data))
        {
            return string.Empty;
        }

        string normalized = data.Replace("\r", string.Empty);
        string[] lines = normalized.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return lines[i].Substring(key.Length + 1).Trim();
            }
        }
        return string.Empty;
    }

    private static string ReadTargetQueryValue(string downloadUrl)
    {
        // A malformed address or query makes the catch return empty instead of throwing.
        try
        {
            if (!IsWebUrl(downloadUrl))
            {
                return string.Empty;
            }
            Uri uri = new Uri(downloadUrl);
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            return query["target"] ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ApplicationRoot(string sourceUrl)
    {
        try
        {
            Uri uri = new Uri(sourceUrl);
            string path = uri.AbsolutePath;
            int appPathIndex = path.IndexOf("/EMDoc/", StringComparison.OrdinalIgnoreCase);
            if (appPathIndex >= 0)
            {
                path = path.Substring(0, appPathIndex + "/EMDoc".Length);
            }
            else
            {
                path = "/";
            }

            string authority = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            return authority + path.TrimEnd('/');
        }
        catch
        {
            // An address that Uri cannot parse is returned unchanged.
            return sourceUrl;
        }
    }

    private static bool IsWebUrl(string value)
    {
        Uri uri;
        return Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// The resource must be named exactly "EMDocShortcut.ico"; if it is absent this throws, and
    /// Main's catch reports the failure. File.Create overwrites any existing icon file.
    /// </summary>
    private static void SaveEmbeddedIcon(string destination)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream source = assembly.GetManifestResourceStream("EMDocShortcut.ico"))
        {
            if (source == null)
            {
                throw new InvalidOperationException("Iconita EMDoc nu este disponibila.");
            }

            using (FileStream output = File.Create(destination))
            {
                source.CopyTo(output);
            }
        }
    }
}
