using System;
using QRCoder;

namespace VallaBex.Addin
{
    // Sıra önemli: diyaloglardaki "L, M, Q, H" listesinin indeksinden dönüştürülür.
    internal enum QrEcc { L, M, Q, H }

    // ----------------------------------------------------------------------
    // QR kod modül matrisi (QRCoder): sürüm kendiliğinden seçilir, bayt kipi
    // UTF-8 (Türkçe harfler), istenen hata düzeltme düzeyi, en iyi maske.
    // Sonuç [satır, sütun], true = koyu, sessiz bölge yok (DrawQr kendi ekler).
    // ----------------------------------------------------------------------
    internal static class QrEncoder
    {
        public static bool[,] Encode(string value, QrEcc ecc)
        {
            QRCodeGenerator.ECCLevel level = ecc == QrEcc.L ? QRCodeGenerator.ECCLevel.L
                : ecc == QrEcc.Q ? QRCodeGenerator.ECCLevel.Q
                : ecc == QrEcc.H ? QRCodeGenerator.ECCLevel.H : QRCodeGenerator.ECCLevel.M;
            QRCodeData data;
            try
            {
                data = QRCodeGenerator.GenerateQrCode(value ?? "", level, true, false, QRCodeGenerator.EciMode.Default, -1);
            }
            catch (QRCoder.Exceptions.DataTooLongException)
            {
                throw new InvalidOperationException("QR kod için değer çok uzun (" + (value ?? "").Length + " karakter): daha kısa bir değer ya da daha düşük hata düzeltme seçin.");
            }
            using (data)
            {
                int size = 17 + 4 * data.Version;
                int quiet = (data.ModuleMatrix.Count - size) / 2;
                var matrix = new bool[size, size];
                for (int row = 0; row < size; row++)
                    for (int col = 0; col < size; col++)
                        matrix[row, col] = data.ModuleMatrix[row + quiet][col + quiet];
                return matrix;
            }
        }
    }
}
