/*
 * These tests run the built installer as a separate mono process, the way a user would, with
 * MASA_PANELI_DENEME set to a fresh folder that the installer writes into and the uninstaller
 * removes. Each test creates its own pair of folders: klasor for the install and calisma as the
 * working directory, where the shortcut is expected. The tests check the result on disk, in the
 * current-user registry and over HTTP to the helper. Every test that installs calls Kaldir in a
 * finally block, so the helper and the registry key do not carry over into the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Kurucunun işleri, kullanıcının çalıştırdığı gibi: "mono MasaPaneli.exe [argüman]", deneme modunda.
// Yardımcı sabit kapıda (47291) dinlediğinden bu sınıfın testleri sırayla çalışır.
public class IsTestleri : IDisposable
{
    const string ANAHTAR = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MasaPaneliDeneme";
    static readonly string KOK = KokuBul(AppDomain.CurrentDomain.BaseDirectory);
    static readonly string KURUCU = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasaPaneli.exe");
    /// <summary>
    /// Climbs one parent at a time from the test binary folder until it finds a folder that
    /// contains "stubs".
    /// </summary>
    static string KokuBul(string d) => Directory.Exists(Path.Combine(d, "stubs")) ? d : KokuBul(Path.GetDirectoryName(d));

    /// <summary>
    /// The test never creates this folder itself; a later existence check on it shows what the
    /// installer or uninstaller did.
    /// </summary>
    readonly string klasor = Path.Combine(Path.GetTempPath(), "masapaneli-test-" + Guid.NewGuid().ToString("N"));
    readonly string calisma = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "masapaneli-calisma-" + Guid.NewGuid().ToString("N"))).FullName;
    string Kisayol => Path.Combine(calisma, "Masa Paneli (deneme).lnk");
    /// <summary>
    /// Deletes only calisma; klasor is expected to be removed by Kaldir.
    /// </summary>
    public void Dispose() => Directory.Delete(calisma, true);

    int Calistir(string exe, string arguman = "")
    {
        // The exe path is quoted so that temp paths with spaces survive, while arguman is appended
        // as it is.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguman) { UseShellExecute = false, WorkingDirectory = calisma };
        psi.EnvironmentVariables["MASA_PANELI_DENEME"] = klasor;
        // The stubs folder goes ahead of the inherited PATH, so anything looked up through PATH is
        // found there first.
        psi.EnvironmentVariables["PATH"] = Path.Combine(KOK, "stubs") + ":" + psi.EnvironmentVariables["PATH"];
        using (var p = Process.Start(psi))
        {
            // After 60 seconds the process is killed and the test fails, instead of a hung child
            // blocking the run.
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe + " " + arguman); }
            return p.ExitCode;
        }
    }

    int Kur() => Calistir(KURUCU);
    /// <summary>
    /// Runs the copy installed in klasor, not the build output, so the uninstall path is the one a
    /// user would take.
    /// </summary>
    int Kaldir() => Calistir(Path.Combine(klasor, "MasaPaneli.exe"), "--kaldir");

    // node.exe yerine bu makinenin Node.js'i (kopya: YardimciyiDurdur dosya yolunu karşılaştırır).
    void NodeKoy()
    {
        // Takes the first PATH entry that holds a file named "node"; First throws if there is
        // none.
        var node = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists);
        Directory.CreateDirectory(Path.Combine(klasor, "node"));
        File.Copy(node, Path.Combine(klasor, "node", "node.exe"));
        File.WriteAllText(Path.Combine(klasor, "node", "surum.txt"), "26.12.1");
    }

    /// <summary>
    /// Returns the status and body even for error codes, because a WebException that carries a
    /// response is unwrapped; for example, a rejected code comes back as (403, body).
    /// </summary>
    static (int, string) Istek(string yol, string ajan = null)
    {
        var istek = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47291" + yol);
        istek.UserAgent = ajan;
        HttpWebResponse cevap;
        try { cevap = (HttpWebResponse)istek.GetResponse(); }
        catch (WebException e) when (e.Response != null) { cevap = (HttpWebResponse)e.Response; }
        using (cevap)
        using (var okuyucu = new StreamReader(cevap.GetResponseStream()))
            return ((int)cevap.StatusCode, okuyucu.ReadToEnd());
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds, then returns one last check.
    /// </summary>
    static bool Bekle(Func<bool> kosul)
    {
        for (int i = 0; i < 100 && !kosul(); i++) Thread.Sleep(100);
        return kosul();
    }

    static bool YardimciCalisiyor()
    {
        // Only a failure with no HTTP response counts as down; any status, even 403, means the
        // helper answered.
        try { Istek("/"); return true; } catch (WebException) { return false; }
    }

    [Fact]
    public void Kurulum_DosyalariKisayoluVeKaldirmaKaydiniYazar()
    {
        NodeKoy();
        try
        {
            Assert.Equal(0, Kur());
            Assert.True(File.Exists(Path.Combine(klasor, "yardimci", "server.js")));
            Assert.True(File.Exists(Path.Combine(klasor, "MasaPaneli.exe")));
            // The shortcut is a plain Name=value text file, so a line match checks the target.
            Assert.Contains("TargetPath=" + Path.Combine(klasor, "MasaPaneli.exe"), File.ReadAllLines(Kisayol));
            using (var k = Registry.CurrentUser.OpenSubKey(ANAHTAR))
            {
                Assert.Equal("Masa Paneli (deneme)", k.GetValue("DisplayName"));
                // This ends with the same argument that Kaldir passes.
                Assert.EndsWith("--kaldir", (string)k.GetValue("UninstallString"));
            }
        }
        finally { Kaldir(); }
    }

    [Fact]
    public void Eslestirme_DogruKodlaTelefonuKaydeder_YanlisKoduReddeder()
    {
        NodeKoy();
        try
        {
            Assert.Equal(0, Kur());
            Assert.True(Bekle(YardimciCalisiyor));
            var (durum, sayfa) = Istek("/");
            Assert.Equal(200, durum);
            // Reads the six-digit code from the pairing link on the helper page.
            var kod = System.Text.RegularExpressions.Regex.Match(sayfa, @"/eslestir\?kod=(\d{6})").Groups[1].Value;
            var kayit = Path.Combine(klasor, "yardimci", "eslesmeler.json");

            // A wrong code must be refused before anything is written, so the record file must not
            // exist yet.
            Assert.Equal(403, Istek("/eslestir?kod=000000", "Yanlis Telefon").Item1);
            Assert.False(File.Exists(kayit));

            Assert.Equal(200, Istek("/eslestir?kod=" + kod, "Deneme Telefonu").Item1);
            Assert.Contains("Deneme Telefonu", Istek("/").Item2);
            Assert.Contains("Deneme Telefonu", File.ReadAllText(kayit));
            Assert.DoesNotContain("Yanlis Telefon", File.ReadAllText(kayit));
        }
        finally { Kaldir(); }
    }

    [Fact]
    public void Arka_KuruluDegilseSessizCikar_KuruluysaYardimciyiBaslatir()
    {
        // With nothing installed, --arka exits with 0, creates no folder and starts no helper.
        Assert.Equal(0, Calistir(KURUCU, "--arka"));
        Assert.False(Directory.Exists(klasor));
        Assert.False(YardimciCalisiyor());

        // Kurulu ama yardımcısı durmuş bir klasör, oturum açılışındaki gibi.
        NodeKoy();
        // Builds an installed layout by hand from the repository's server.js and the built exe.
        Directory.CreateDirectory(Path.Combine(klasor, "yardimci"));
        File.Copy(Path.Combine(KOK, "src", "yardimci", "server.js"), Path.Combine(klasor, "yardimci", "server.js"));
        File.Copy(KURUCU, Path.Combine(klasor, "MasaPaneli.exe"));
        try
        {
            Assert.Equal(0, Calistir(Path.Combine(klasor, "MasaPaneli.exe"), "--arka"));
            Assert.True(Bekle(YardimciCalisiyor));
        }
        finally { Kaldir(); }
    }

    [Fact]
    public void Kaldirma_YardimciyiDurdururKisayoluKaydiVeKlasoruSiler()
    {
        NodeKoy();
        Assert.Equal(0, Kur());
        Assert.True(Bekle(YardimciCalisiyor));

        Assert.Equal(0, Kaldir());
        Assert.False(YardimciCalisiyor());
        Assert.False(File.Exists(Kisayol));
        Assert.Null(Registry.CurrentUser.OpenSubKey(ANAHTAR));
        // Removal of the folder is polled rather than checked at once.
        Assert.True(Bekle(() => !Directory.Exists(klasor)));
    }
}
