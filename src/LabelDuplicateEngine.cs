using System;

namespace VallaBex.Addin
{
    // Etiket Çoğalt makrosunun (VBA) sayı kuralları.
    internal static class LabelDuplicateEngine
    {
        // Kopya adımı = etiket adımı + aralık; VBA bunu "As Single" ile hesaplıyordu.
        public static double CopyStep(double labelStepMm, double gapMm)
        {
            return (float)labelStepMm + (float)gapMm;
        }

        // VBA'nın Integer'a örtük dönüşümü: banker yuvarlaması.
        public static int VbaInteger(double value)
        {
            return (int)Math.Round(value, MidpointRounding.ToEven);
        }
    }
}
