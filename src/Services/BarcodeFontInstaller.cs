/*
 * Works out which barcode font families are missing, takes their files from a local font folder or
 * downloads them, and installs all found files in one batch. The installed-families snapshot is
 * taken once and reused for every check. The library folder is created and indexed only when at
 * least one family is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VallaBex.Addin
{
    // ----------------------------------------------------------------------
    // BarcodeText.FontFor'un döndürdüğü barkod yazı tiplerini (Libre Barcode
    // 128 / 39 / EAN13 Text) eksikse geçerli kullanıcı için kurar: önce yazı
    // tipi kitaplığında (%LOCALAPPDATA%\VallaBex\Fonts) arar, yoksa Google
    // Fonts'tan indirir (FontLibraryService). Bu çağrıda kurulan aileleri
    // döndürür. Hata atabilir.
    // ----------------------------------------------------------------------
    internal static class BarcodeFontInstaller
    {
        public static List<string> EnsureInstalled(Action<string> log = null)
        {
            log = log ?? (_ => { });
            // These are the three encodable kinds; None and PlainText get null from FontFor, so
            // they are left out.
            var families = new[] { BarcodeKind.Code128, BarcodeKind.Code39, BarcodeKind.Ean13 }.Select(BarcodeText.FontFor);
            HashSet<string> installedBefore = FontLibraryService.InstalledFamilies();
            // Every family is checked against the single snapshot instead of asking the system
            // again.
            var missing = families.Where(family => !FontLibraryService.IsInstalled(family, installedBefore)).ToList();
            var installed = new List<string>();
            if (missing.Count == 0) return installed;

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaBex", "Fonts");
            Directory.CreateDirectory(root);
            Dictionary<string, List<string>> index = FontLibraryService.IndexLibrary(root);
            var files = new List<string>();
            foreach (string family in missing)
            {
                var found = FontLibraryService.FindInLibrary(family, index);
                // A download is tried only when the library index has no file for the family.
                if (found.Count == 0) found = FontLibraryService.DownloadFromGoogle(family, root, log);
                if (found.Count == 0)
                {
                    log("Barkod yazı tipi bulunamadı: " + family);
                    // A family with no files is logged and skipped rather than thrown for, so it
                    // is missing from the returned list.
                    continue;
                }
                files.AddRange(found);
                installed.Add(family);
            }
            // Files for all families are installed together after the loop; the returned list
            // names the families whose files were found and passed here.
            if (files.Count > 0) FontLibraryService.InstallFontFiles(files, log);
            return installed;
        }
    }
}
