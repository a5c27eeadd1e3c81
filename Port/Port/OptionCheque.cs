using System;

namespace Port
{
    /// <summary>Ce que la caisse imprime sur un chèque.</summary>
    public class OptionCheque
    {
        public DateTime Date;
        public decimal Montant;
        public string OrdreCheque;
        public string Ville;
    }
}
