/*
 * Checks a JSON manifest at UpdateUrl for a newer add-in version and, on request, downloads the
 * installer and hands the install to a detached batch script. CheckForAvailableUpdateAsync returns
 * the manifest only when its version, after Normalize, is above the running assembly's version,
 * and that object is what CloseInstallAndRestartAsync takes. The second call downloads into a
 * fixed temp subfolder and writes install.cmd, which waits for the current process ID to
 * disappear, runs the installer and relaunches the host executable. It then asks the host window
 * to close so the script can go on. Nothing is kept between the two calls except the info object
 * passed along.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VallaBex.Addin
{
    /// <summary>
    /// Eklentinin güncelleme denetimi: güncelleme adresindeki bildirimi (JSON: {"Version":"1.2.3","Url":"https://…/kurulum.exe"})
    /// okur, çalışan sürümle karşılaştırır; kurulumu indirir, CorelDRAW kapanınca kurar ve yeniden açar.
    /// </summary>
    internal static class AutoUpdateService
    {
        /// <summary>
        /// Only CheckForAvailableUpdateAsync reads this; it is a non-readonly static, so it can be
        /// reassigned before a check.
        /// </summary>
        internal static string UpdateUrl = "https://brisara.example/urunler/corel-eklentisi/update.json";

        /// <summary>
        /// JavaScriptSerializer fills these by matching the JSON key names; Version is parsed later
        /// with System.Version, and Url must be an absolute https address.
        /// </summary>
        internal sealed class CorelUpdateInfo
        {
            public string Version { get; set; }
            public string Url { get; set; }
        }

        /// <summary>Yeni sürüm varsa bilgisi, yoksa null; sunucu veya bildirim hatasında istisna.</summary>
        public static async Task<CorelUpdateInfo> CheckForAvailableUpdateAsync()
        {
            string body;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (HttpResponseMessage response = await client.GetAsync(UpdateUrl).ConfigureAwait(false))
            {
                // A failed status becomes an exception rather than null, so a null result from
                // this method only ever means "no newer version".
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Güncelleme sunucusu yanıt vermedi (" + (int)response.StatusCode + ").");
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            CorelUpdateInfo info;
            // Malformed JSON and a body that deserializes to null end in the same exception just
            // below.
            try { info = new JavaScriptSerializer().Deserialize<CorelUpdateInfo>(body); }
            catch (Exception) { info = null; }
            // The version must parse after trimming: "1.2.3" works, while a missing value or text
            // like "v1.2" throws.
            if (info == null || !System.Version.TryParse((info.Version ?? string.Empty).Trim(), out System.Version available))
                throw new InvalidOperationException("Güncelleme bilgisi okunamadı.");
            System.Version current = typeof(AutoUpdateService).Assembly.GetName().Version ?? new System.Version(0, 0);
            return Normalize(available) > Normalize(current) ? info : null;
        }

        // "1.2" ile "1.2.0.0" aynı sürümdür.
        private static System.Version Normalize(System.Version v)
        {
            return new System.Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        /// <summary>
        /// Kurulumu indirir; CorelDRAW'ın kapanmasını bekleyip kurulumu çalıştıran ve CorelDRAW'ı yeniden açan betiği başlatır,
        /// sonra CorelDRAW'a kapanma isteği gönderir (kaydedilmemiş belgeleri CorelDRAW kendisi sorar).
        /// </summary>
        public static async Task CloseInstallAndRestartAsync(CorelUpdateInfo info)
        {
            // A relative or unparsable Url is rejected before anything is written to disk.
            if (info == null || !Uri.TryCreate(info.Url, UriKind.Absolute, out Uri source))
                throw new InvalidOperationException("Güncelleme dosyasının adresi bilinmiyor.");
            // Çalıştırılacak kurulum yolda değiştirilemesin: yalnız https adresinden indirilir.
            if (source.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Güncelleme dosyası yalnız https adresinden indirilir: " + source);
            string folder = Path.Combine(Path.GetTempPath(), "VallaBex-update");
            Directory.CreateDirectory(folder);
            // The server's file name is kept so that its extension decides between msiexec and a
            // direct run. A URL ending in '/' has no name, so one is built from the manifest
            // version with .exe.
            string fileName = Path.GetFileName(source.LocalPath);
            string installer = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "VallaBex-" + info.Version + ".exe" : fileName);
            // ResponseHeadersRead lets the body stream straight into the file instead of being
            // buffered in memory first; the 10-minute timeout allows for large installers.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (HttpResponseMessage response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Güncelleme indirilemedi (" + (int)response.StatusCode + ").");
                // File.Create overwrites an installer of the same name left in the folder by an
                // earlier run.
                using (FileStream output = File.Create(installer))
                    await response.Content.CopyToAsync(output);
            }

            // The add-in runs inside the host process, so the current process ID and main module
            // path identify the application to wait for and to relaunch.
            Process corel = Process.GetCurrentProcess();
            string corelExe = corel.MainModule.FileName;
            string pid = corel.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // .msi packages go through msiexec with /passive, which shows progress without
            // prompts; any other file is started directly.
            string install = string.Equals(Path.GetExtension(installer), ".msi", StringComparison.OrdinalIgnoreCase)
                ? "msiexec /i \"" + installer + "\" /passive"
                : "\"" + installer + "\"";
            string script = Path.Combine(folder, "install.cmd");
            // The script checks once a second whether tasklist still lists the PID, then runs the
            // installer with start /wait so the relaunch waits for it to finish. The text is
            // written in the OEM code page, the one cmd.exe reads batch files in, so non-ASCII
            // paths keep their characters.
            File.WriteAllText(script, string.Join("\r\n", new[]
            {
                "@echo off",
                ":wait",
                "tasklist /FI \"PID eq " + pid + "\" /NH | find \" " + pid + " \" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                "start \"\" /wait " + install,
                "start \"\" \"" + corelExe + "\"",
            }) + "\r\n", Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            // The script must already be running before the close request, or it could not observe
            // the process exit.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = folder
            });
            // This only requests a close; if the user cancels at an unsaved-document prompt, the
            // script keeps waiting.
            corel.CloseMainWindow();
        }
    }
}
