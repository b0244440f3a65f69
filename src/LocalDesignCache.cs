/*
 * Defines the serialisable shape of a local design cache (items by key, each with a scan time in
 * UTC ticks and folders of file names), helpers that scan customer folders for .cdr files and
 * match order-line file names, and CorelDRAW operations that save the active document and select
 * matching shapes on the active page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VallaBex.Addin
{
    internal sealed class LocalDesignCacheFile
    {
        public List<LocalDesignCacheItem> Items { get; set; } = new List<LocalDesignCacheItem>();
    }

    internal sealed class LocalDesignCacheItem
    {
        public string Key { get; set; }
        public long ScannedAtUtcTicks { get; set; }
        public List<LocalDesignCacheFolder> Folders { get; set; } = new List<LocalDesignCacheFolder>();
    }

    internal sealed class LocalDesignCacheFolder
    {
        public string Name { get; set; }

        public List<string> Files { get; set; } = new List<string>();
    }

    /// <summary>Yerel tasarım klasörü taraması: ürün klasörü adına göre .cdr dosya adları.</summary>
    internal static class LocalDesignScan
    {
        /// <summary>
        /// Adds each product subfolder's .cdr names to the dictionary entry named after that
        /// folder, appending to an existing entry; duplicates are kept, and a missing customer
        /// directory adds nothing.
        /// </summary>
        internal static void AddProductFolders(string customerDirectory, IDictionary<string, List<string>> files)
        {
            if (!Directory.Exists(customerDirectory)) return;
            foreach (string productDirectory in Directory.GetDirectories(customerDirectory))
            {
                string folder = Path.GetFileName(productDirectory);
                if (!files.TryGetValue(folder, out List<string> names)) files[folder] = names = new List<string>();
                names.AddRange(Directory.GetFiles(productDirectory, "*.cdr").Select(Path.GetFileName));
            }
        }

        /// <summary>Sipariş satırı dosyası: adı tam olarak kök ya da kök + boşluk + açıklama.</summary>
        internal static bool HasOrderLineFile(IEnumerable<string> fileNames, string stem)
        {
            // Example: stem "A12" matches A12.cdr and "A12 red.cdr" but not A123.cdr. Matching
            // ignores case and looks at names without their extension.
            return fileNames.Select(Path.GetFileNameWithoutExtension).Any(name =>
                name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && (name.Length == stem.Length || name[stem.Length] == ' '));
        }
    }

    internal static class CorelDocumentOperations
    {
        internal static void SaveDesign(Corel.Interop.VGCore.Application application, string path)
        {
            // Checks the target folder before saving and throws DirectoryNotFoundException when it
            // is missing.
            if (!Directory.Exists(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))))
                throw new DirectoryNotFoundException("Kayıt klasörü bulunamadı.");
            var document = application.ActiveDocument;
            // Saves the active document in CDR format with all pages and overwrites an existing
            // file.
            var options = application.CreateStructSaveAsOptions();
            options.Filter = Corel.Interop.VGCore.cdrFilter.cdrCDR;
            options.Range = Corel.Interop.VGCore.cdrExportRange.cdrAllPages;
            options.Overwrite = true;
            document.SaveAs(path, options);
        }

        /// <summary>
        /// Puts the reference shapes first and then every other shape on the active page that
        /// matches, skipping duplicate StaticIDs. It then selects the range, refreshes the view,
        /// and returns the range.
        /// </summary>
        internal static Corel.Interop.VGCore.ShapeRange SelectMatchingShapes(Corel.Interop.VGCore.Application application,
            IReadOnlyList<Corel.Interop.VGCore.Shape> references, Func<Corel.Interop.VGCore.Shape, bool> matches, bool searchGroups)
        {
            var result = application.CreateShapeRange();
            var seen = new HashSet<int>();
            foreach (var reference in references)
            {
                if (!seen.Add(reference.StaticID)) continue;
                result.Add(reference);
            }
            foreach (var shape in EnumerateShapes(application.ActivePage.Shapes, searchGroups))
            {
                if (seen.Contains(shape.StaticID) || !matches(shape)) continue;
                result.Add(shape);
                seen.Add(shape.StaticID);
            }
            result.CreateSelection();
            application.Refresh();
            return result;
        }

        /// <summary>
        /// Yields each shape before its children; when searchGroups is true, it descends into
        /// nested groups at any depth.
        /// </summary>
        private static IEnumerable<Corel.Interop.VGCore.Shape> EnumerateShapes(Corel.Interop.VGCore.Shapes shapes, bool searchGroups)
        {
            foreach (Corel.Interop.VGCore.Shape shape in shapes)
            {
                yield return shape;
                if (searchGroups && shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                    foreach (var child in EnumerateShapes(shape.Shapes, true)) yield return child;
            }
        }
    }
}
