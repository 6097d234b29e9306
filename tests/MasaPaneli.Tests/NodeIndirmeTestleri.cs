/*
 * These tests call Program's private static NodeIndir and NodeHazirMi inside the test process
 * through reflection, with an IlerlemeFormu built from its non-public constructor. A background
 * HttpListener on a free loopback port answers every request with a zip whose node.exe holds
 * 100000 'x' characters. The tests assert that NodeIndir rejects it, that no temporary zip is left
 * and that cancelling stops the download.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// NodeIndir, süreç içinde: Program ayarlarını bir kez okur, bu yüzden ortam değişkenleri
// Program'a ilk dokunulmadan önce (statik kurucuda) verilir. İndirme 127.0.0.1'deki sahte sunucudan.
public class NodeIndirmeTestleri
{
    static readonly Type PROGRAM = Type.GetType("Program, MasaPaneli", true);
    /// <summary>
    /// This is written by the server thread and read by the tests after each call.
    /// </summary>
    static string istenen;

    static NodeIndirmeTestleri()
    {
        // Binding to port 0 picks a free port; the listener is stopped and the same number is
        // handed to HttpListener.
        var bos = new TcpListener(IPAddress.Loopback, 0);
        bos.Start();
        int kapi = ((IPEndPoint)bos.LocalEndpoint).Port;
        bos.Stop();
        Environment.SetEnvironmentVariable("MASA_PANELI_DENEME", Path.Combine(Path.GetTempPath(), "masapaneli-test-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("MASA_PANELI_NODE_ADRES", "http://127.0.0.1:" + kapi + "/");

        var dinleyici = new HttpListener();
        dinleyici.Prefixes.Add("http://127.0.0.1:" + kapi + "/");
        dinleyici.Start();
        new Thread(() =>
        {
            while (true)
            {
                var c = dinleyici.GetContext();
                istenen = c.Request.Url.AbsolutePath;
                // İçinde node.exe olan ama sabitlenmiş SHA-256'ya uymayan bir zip.
                var bellek = new MemoryStream();
                // leaveOpen keeps bellek readable after the archive is disposed; for
                // /v26.12.1/node-v26.12.1-win-x64.zip the entry is node-v26.12.1-win-x64/node.exe.
                using (var zip = new ZipArchive(bellek, ZipArchiveMode.Create, true))
                using (var yaz = new StreamWriter(zip.CreateEntry(Path.GetFileNameWithoutExtension(istenen) + "/node.exe").Open()))
                    yaz.Write(new string('x', 100000));
                c.Response.ContentLength64 = bellek.Length;
                c.Response.OutputStream.Write(bellek.ToArray(), 0, (int)bellek.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    static object Cagir(string ad, params object[] arguman)
    {
        // Throws the inner exception, so the assertions see the real type and message rather than
        // TargetInvocationException.
        try { return PROGRAM.GetMethod(ad, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, arguman); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static object Form() => Activator.CreateInstance(Type.GetType("IlerlemeFormu, MasaPaneli", true), true);

    static void GeciciZipYok() => Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "masapaneli-*.zip"));

    [Theory]
    [InlineData("AMD64", "x64")]
    [InlineData("ARM64", "arm64")]
    public void NodeIndir_MimariyeGoreIster_UyusmayanZipiReddeder(string mimari, string dosya)
    {
        // Clears the override variable, so only PROCESSOR_ARCHITECTURE decides the file; AMD64
        // must request win-x64.
        Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
        Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", mimari);
        var hata = Assert.ThrowsAny<Exception>(() => Cagir("NodeIndir", Form()));
        Assert.Equal("İndirilen dosya doğrulanamadı (SHA-256 uyuşmuyor).", hata.Message);
        Assert.Equal("/v26.12.1/node-v26.12.1-win-" + dosya + ".zip", istenen);
        GeciciZipYok();
        // A rejected download must not leave Node counted as ready.
        Assert.False((bool)Cagir("NodeHazirMi"));
    }

    [Fact]
    public void NodeIndir_IptalEdilinceDurur()
    {
        var form = Form();
        // Iptal is set before the call, so NodeIndir must throw OperationCanceledException and
        // leave no temporary zip behind.
        form.GetType().GetField("Iptal").SetValue(form, true);
        Assert.Throws<OperationCanceledException>(() => Cagir("NodeIndir", form));
        GeciciZipYok();
    }
}
