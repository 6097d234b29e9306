/*
 * Installs, starts and removes a per-user helper that runs a bundled server.js under a downloaded
 * node.exe. Main picks one of three paths from the command line: uninstall, a silent start at
 * logon, or setup. Setup downloads and verifies node.exe on a background thread while a progress
 * form runs on the UI thread. It then stops the running helper, extracts the embedded files,
 * copies this exe into the install folder, writes two shortcuts and an uninstall registry key, and
 * launches the helper in pairing mode. Every path and name comes from static fields computed once,
 * so the trial-folder variable redirects the install folder and renames the shortcuts and registry
 * key together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

// Masa Paneli yardımcısını kurar/kaldırır.
//   (bilgi)  çift tıkla  -> kurulum sihirbazı
//   --arka   oturum açınca çalışır: yardımcıyı arka planda başlatır (pencere yok)
//   --kaldir Denetim Masası'ndan kaldırma

static class Program
{
    const string SURUM = "1.0.0";
    const string AD = "Masa Paneli";

    // nodejs.org/dist/v26.12.1 — node-v26.12.1-win-*.zip (SHA256SUMS)
    const string NODE_SURUM = "26.12.1";
    /// <summary>
    /// Lowercase hex digests compared against the hash computed in NodeIndir; they must describe
    /// the zips for the version in NODE_SURUM, or every download is rejected.
    /// </summary>
    const string SHA_X64 = "b3efd5c70cba3308ed46e7e699a9b8aac075bbc6b027fcb39c84c31acc25e2b4";
    const string SHA_ARM64 = "34567581ee63967b37afb6b7a0cc63a2d550a43d5d838adb75982d7e356f2e2c";
    // İndirme adresi: MASA_PANELI_NODE_ADRES=<adres> verilirse Node.js oradan indirilir.
    static readonly string NODE_ADRES =
        Environment.GetEnvironmentVariable("MASA_PANELI_NODE_ADRES") ?? "https://nodejs.org/dist/";

    // Deneme modu: MASA_PANELI_DENEME=<klasör> verilirse kurulum bu klasöre yapılır;
    // kaldırma anahtarı ve kısayollar ayrı adlarla oluşturulur.
    static readonly string DENEME = Environment.GetEnvironmentVariable("MASA_PANELI_DENEME");
    /// <summary>
    /// Separate names keep a trial install from overwriting the real install's shortcuts and
    /// uninstall key.
    /// </summary>
    static readonly string KAYIT_AD = DENEME == null ? "Masa Paneli" : "Masa Paneli (deneme)";
    static readonly string ANAHTAR =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MasaPaneli" + (DENEME == null ? "" : "Deneme");

    /// <summary>
    /// The trial value is used verbatim as the install root. Static initializers run in textual
    /// order, so DENEME and APP must stay declared above the fields derived from them.
    /// </summary>
    static readonly string APP    = DENEME ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Masa Paneli");
    static readonly string KOD    = Path.Combine(APP, "yardimci");
    static readonly string NODE_KLASOR = Path.Combine(APP, "node");
    static readonly string NODE   = Path.Combine(NODE_KLASOR, "node.exe");
    static readonly string EXE    = Path.Combine(APP, "MasaPaneli.exe");
    /// <summary>
    /// This Startup-folder shortcut passes --arka, so the helper starts at each logon.
    /// </summary>
    static readonly string BASLANGIC =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), KAYIT_AD + ".lnk");
    static readonly string MENU =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), KAYIT_AD + ".lnk");

    [STAThread]
    static int Main(string[] args)
    {
        // Sets TLS 1.2 for the whole process, before the download in NodeIndir opens any
        // connection.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();

        try
        {
            // Flags must match exactly, in any position; if both flags are given, --kaldir wins.
            if (Array.Exists(args, a => a == "--kaldir")) return Kaldir();
            if (Array.Exists(args, a => a == "--arka"))
            {
                // Oturum açılımı: kurulu değilse sessizce çık.
                if (File.Exists(NODE)) YardimciyiBaslat(false);
                return 0;
            }
            // Any other arguments, or none, run setup.
            return Kur();
        }
        catch (Exception e)
        {
            // Every path's exceptions end here as a dialog and exit code 1.
            MessageBox.Show("Bir sorun oluştu:\n\n" + e.Message, AD,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // ───────────────────────── KURULUM ─────────────────────────

    static int Kur()
    {
        Directory.CreateDirectory(APP);

        // Node.js (node.exe tek dosya; ~30 MB, SHA-256 doğrulanır)
        if (!NodeHazirMi())
        {
            // The worker thread sets this before it queues Close, so it is final once
            // Application.Run returns.
            Exception hata = null;
            using (var f = new IlerlemeFormu())
            {
                // The download starts only after the form is shown, so the form's handle exists
                // when the worker calls BeginInvoke on it.
                f.Shown += (s, e) => new System.Threading.Thread(() =>
                {
                    try { NodeIndir(f); } catch (Exception ex) { hata = ex; }
                    // Closing the form ends Application.Run. The catch covers a form the user has
                    // already closed.
                    try { f.BeginInvoke((Action)f.Close); } catch { }
                }) { IsBackground = true }.Start();
                Application.Run(f);
            }
            // Cancelling from the dialog ends setup silently, without the error dialog.
            if (hata is OperationCanceledException) return 1;
            if (hata != null)
                throw new Exception("Node.js indirilemedi. İnternet bağlantını kontrol edip " +
                    "tekrar dene.\n\n" + hata.Message);
            // If the user closes the form, Application.Run returns before the worker notices
            // Iptal, so hata can still be null. surum.txt is then stale or absent, and setup
            // returns 1 here.
            if (!NodeHazirMi()) return 1;
        }

        // Stops the helper so the files it may hold open can be overwritten by the steps below.
        YardimciyiDurdur();
        DosyalariCikar();
        KendiniKopyala();
        Kisayol(BASLANGIC, EXE, "--arka", "Masa Paneli yardımcısını başlatır");
        Kisayol(MENU, EXE, "", "Masa Paneli eşleştirme sayfasını açar");
        KaldirmaKaydi();
        // Passing true adds --eslestir, so a fresh install starts in pairing mode.
        YardimciyiBaslat(true);
        return 0;
    }

    /// <summary>
    /// surum.txt is written only after node.exe is extracted. A partial download, or an older
    /// pinned version, therefore fails this check and triggers a new download.
    /// </summary>
    static bool NodeHazirMi()
    {
        var s = Path.Combine(NODE_KLASOR, "surum.txt");
        return File.Exists(NODE) && File.Exists(s) &&
               File.ReadAllText(s).Trim() == NODE_SURUM;
    }

    // Resmi kurucu yerine doğrudan node.exe: kurucu makine genelinde çalışır,
    // oysa bu bir kullanıcı uygulaması. Sürüm ve SHA-256 elle sabitlendi; yükseltmek için
    // bu sürüm + hash birlikte güncellenmeli.
    static void NodeIndir(IlerlemeFormu f)
    {
        // PROCESSOR_ARCHITEW6432 holds the real architecture when a 32-bit process runs on 64-bit
        // Windows. Any value other than ARM64, including x86 or empty, selects the x64 build.
        var pa = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
                  Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "")
                  .ToUpperInvariant();
        bool arm = pa == "ARM64";
        string ad = "node-v" + NODE_SURUM + "-win-" + (arm ? "arm64" : "x64");
        string url = NODE_ADRES + "v" + NODE_SURUM + "/" + ad + ".zip";
        string beklenen = arm ? SHA_ARM64 : SHA_X64;

        // A GUID-based temp name lets concurrent runs avoid colliding on the zip file.
        string zip = Path.Combine(Path.GetTempPath(),
            "masapaneli-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            var istek = (HttpWebRequest)WebRequest.Create(url);
            istek.UserAgent = "MasaPaneli/" + SURUM;
            using (var cevap = istek.GetResponse())
            using (var ag = cevap.GetResponseStream())
            using (var dosya = File.Create(zip))
            {
                // ContentLength is -1 when the server sends no length; the progress bar is then
                // never updated.
                long toplam = cevap.ContentLength;
                var tampon = new byte[81920];
                long okunan = 0;
                int n;
                while ((n = ag.Read(tampon, 0, tampon.Length)) > 0)
                {
                    // Cancellation is checked once per 80 KB chunk, so a close takes effect on the
                    // next read.
                    if (f.Iptal) throw new OperationCanceledException("İptal edildi");
                    dosya.Write(tampon, 0, n);
                    okunan += n;
                    // Multiplying before dividing, in long, keeps precision without overflow:
                    // 15,000,000 of 30,000,000 bytes gives 1,500,000,000 / 30,000,000 = 50.
                    if (toplam > 0) f.Ilerle((int)(okunan * 100 / toplam));
                }
            }

            using (var sha = SHA256.Create())
            using (var ak = File.OpenRead(zip))
            {
                // BitConverter gives uppercase pairs joined by dashes, for example "AB-CD".
                // Stripping the dashes and lowercasing matches the format of the constants.
                var ozet = BitConverter.ToString(sha.ComputeHash(ak)).Replace("-", "").ToLowerInvariant();
                if (ozet != beklenen)
                    throw new Exception("İndirilen dosya doğrulanamadı (SHA-256 uyuşmuyor).");
            }

            Directory.CreateDirectory(NODE_KLASOR);
            using (var zf = ZipFile.OpenRead(zip))
            {
                // Entries sit under a top folder named like the zip, so only that folder's
                // node.exe is extracted; the rest of the archive is ignored.
                var kayit = zf.GetEntry(ad + "/node.exe");
                if (kayit == null) throw new Exception("node.exe arşivde bulunamadı.");
                // Çalışırken üstüne yazılamaz; yardımcı önce durdurulur.
                YardimciyiDurdur();
                kayit.ExtractToFile(NODE, true);
            }
            // Written last, as the completion marker checked by NodeHazirMi.
            File.WriteAllText(Path.Combine(NODE_KLASOR, "surum.txt"), NODE_SURUM);
        }
        finally
        {
            // The temp zip is removed after success, failure or cancel; a failed delete is
            // ignored.
            try { File.Delete(zip); } catch { }
        }
    }

    // Paket içindeki yardimci/** dosyalarını LocalAppData'ya çıkarır.
    static void DosyalariCikar()
    {
        var a = Assembly.GetExecutingAssembly();
        foreach (var ad in a.GetManifestResourceNames())
        {
            // Only resources named with the "yardimci/" prefix are extracted. For example,
            // "yardimci/lib/a.js" becomes KOD\lib\a.js. Existing files are overwritten, and files
            // absent from the package stay in place.
            if (!ad.StartsWith("yardimci/")) continue;
            var rel = ad.Substring("yardimci/".Length).Replace('/', '\\');
            var hedef = Path.Combine(KOD, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(hedef));
            using (var kaynak = a.GetManifestResourceStream(ad))
            using (var dosya = File.Create(hedef)) kaynak.CopyTo(dosya);
        }
    }

    static void KendiniKopyala()
    {
        var su = Assembly.GetExecutingAssembly().Location;
        // When this exe already runs from EXE, as from the Start menu shortcut, the copy is
        // skipped, since copying a file onto itself would fail.
        if (!string.Equals(Path.GetFullPath(su), Path.GetFullPath(EXE), StringComparison.OrdinalIgnoreCase))
            File.Copy(su, EXE, true);
    }

    // Startup klasörü: oturum açınca yönetici izni istemeden çalışır.
    // Başlat menüsü kısayolu: "Masa Paneli'ne telefon eşleştir".
    static void Kisayol(string yol, string hedef, string arguman, string aciklama)
    {
        // Uses late-bound COM through WScript.Shell. The shortcut is written only when Save is
        // called.
        dynamic kabuk = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic kisayol = kabuk.CreateShortcut(yol);
        kisayol.TargetPath = hedef;
        kisayol.Arguments = arguman;
        kisayol.WorkingDirectory = APP;
        kisayol.Description = aciklama;
        kisayol.IconLocation = hedef + ",0";
        kisayol.Save();
    }

    static void KaldirmaKaydi()
    {
        // HKCU needs no elevation. CreateSubKey also opens an existing key, so a reinstall
        // rewrites the values in place.
        using (var k = Registry.CurrentUser.CreateSubKey(ANAHTAR))
        {
            k.SetValue("DisplayName", KAYIT_AD);
            k.SetValue("DisplayVersion", SURUM);
            k.SetValue("Publisher", AD);
            k.SetValue("DisplayIcon", EXE + ",0");
            k.SetValue("InstallLocation", APP);
            k.SetValue("UninstallString", "\"" + EXE + "\" --kaldir");
            k.SetValue("URLInfoAbout", "https://proje.example");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", 90000, RegistryValueKind.DWord);
        }
    }

    // ─────────────────────── YARDIMCI KONTROLÜ ───────────────────────

    static void YardimciyiBaslat(bool eslestir)
    {
        // The script path is quoted so a user folder containing spaces still passes as one
        // argument.
        var psi = new ProcessStartInfo(NODE, "\"" + Path.Combine(KOD, "server.js") + "\"" +
                                             (eslestir ? " --eslestir" : ""))
        {
            WorkingDirectory = KOD,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process.Start(psi);
    }

    // Yalnız BİZİM node.exe (yükseltme/kaldırma için).
    static void YardimciyiDurdur()
    {
        // Matching on the full path leaves other node processes running. MainModule throws for
        // processes this one cannot inspect; the catch skips them.
        foreach (var p in Process.GetProcessesByName("node"))
        {
            try
            {
                if (string.Equals(p.MainModule.FileName, NODE, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    // Waits up to 3 seconds for the process to release its files, then continues
                    // whether or not it has exited.
                    p.WaitForExit(3000);
                }
            }
            catch { }
        }
    }

    // ───────────────────────── KALDIRMA ─────────────────────────

    static int Kaldir()
    {
        // Trial mode skips the confirmation here and the final message below, so removal can run
        // unattended.
        var cevap = DENEME != null ? DialogResult.Yes : MessageBox.Show(
            "Masa Paneli yardımcısı bu bilgisayardan kaldırılsın mı?\n\n" +
            "Eşleşmiş telefonlar bu bilgisayara bağlanamaz.",
            AD, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (cevap != DialogResult.Yes) return 0;

        YardimciyiDurdur();

        // A missing shortcut or key is ignored; the false argument keeps DeleteSubKeyTree from
        // throwing when the key is absent.
        foreach (var k in new[] { BASLANGIC, MENU })
            try { File.Delete(k); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(ANAHTAR, false); } catch { }

        if (DENEME == null)
            MessageBox.Show("Masa Paneli kaldırıldı.", AD, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Bu exe çalışırken kendini silemez; en son, çıkmadan hemen önce ~2 sn bekleyip klasörü
        // silen küçük bir cmd başlatılır.
        Process.Start(new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + APP + "\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
        // Returns right away so this exe exits within the 2-second wait and rmdir can delete its
        // folder.
        return 0;
    }
}

/// <summary>
/// Progress dialog shared by two threads: the download thread reads Iptal and calls Ilerle, while
/// the UI thread sets Iptal when the form closes.
/// </summary>
class IlerlemeFormu : Form
{
    readonly ProgressBar cubuk = new ProgressBar { Dock = DockStyle.Top, Height = 18 };
    /// <summary>
    /// Declared volatile because the UI thread writes it and the download thread reads it.
    /// </summary>
    public volatile bool Iptal;

    public IlerlemeFormu()
    {
        Text = "Masa Paneli kuruluyor";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(380, 86);
        Padding = new Padding(16);
        // Reuses this exe's icon; any failure leaves the default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        var etiket = new Label
        {
            Text = "Gerekli bileşenler indiriliyor (yaklaşık 30 MB)…",
            Dock = DockStyle.Top,
            Height = 28,
        };
        Controls.Add(cubuk);
        // With both controls docked to Top, the one added last is docked first, so the label sits
        // above the bar.
        Controls.Add(etiket);
        // Any close sets the flag, whether from the user or from the worker's own Close at the
        // end.
        FormClosing += (s, e) => { Iptal = true; };
    }

    public void Ilerle(int yuzde)
    {
        try
        {
            // The value is marshalled to the UI thread and clamped to the bar's default 0–100
            // range, since ProgressBar.Value throws outside it. The catch covers calls made after
            // the form is gone.
            BeginInvoke((Action)(() => cubuk.Value = Math.Max(0, Math.Min(100, yuzde))));
        }
        catch { }
    }
}
