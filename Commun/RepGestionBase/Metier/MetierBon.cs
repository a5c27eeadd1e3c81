using System;
using RepMetier;

namespace RepGestionBase.Metier
{
    /// <summary>Un bon (table bon) tel que la caisse l'imprime.</summary>
    public class MetierBon
    {
        [Flags]
        public enum TFlagBon : byte
        {
            bonScadeaux = 1
        }

        private long? _NoBon;
        private TypeBon _TypeBon;
        private byte _Flag;

        public static MetierBon Load(ContexteMetier ctx, long noBon)
        {
            var bon = new MetierBon();
            ctx.SQLReader("SELECT no_bon, type_bon, flag FROM bon WHERE no_bon = @p0", r =>
            {
                bon._NoBon = r.DataReader.GetInt64(0);
                bon._TypeBon = (TypeBon)r.DataReader.GetInt32(1);
                bon._Flag = (byte)r.DataReader.GetInt16(2);
            }, noBon);
            return bon;
        }

        public long? GetBonNoBon() { return _NoBon; }
        public TypeBon GetBonTypeBon() { return _TypeBon; }
        public byte GetBonFlag() { return _Flag; }

        /// <summary>Compte une impression de plus du bon.</summary>
        public void CompteImpression(ContexteMetier ctx)
        {
            ctx.SqlExecute("UPDATE bon SET n_impression = n_impression + 1 WHERE no_bon = @p0", _NoBon);
        }
    }
}
