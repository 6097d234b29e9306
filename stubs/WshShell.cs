// Windows kabuğunun (WScript.Shell COM nesnesi) Mono için yerine geçeni: Mono'da COM yok.
// Kısayolu .lnk yerine "Ad=değer" satırlarından oluşan düz metin olarak yazar.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell
{
    public WshKisayol CreateShortcut(string yol) { return new WshKisayol { yol = yol }; }
}

public class WshKisayol
{
    internal string yol;
    public string TargetPath, Arguments, WorkingDirectory, Description, IconLocation;

    public void Save()
    {
        File.WriteAllLines(yol, new[] {
            "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory,
            "Description=" + Description, "IconLocation=" + IconLocation });
    }
}
