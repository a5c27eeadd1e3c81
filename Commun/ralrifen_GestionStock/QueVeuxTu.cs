namespace ralrifen_GestionStock
{
    /// <summary>Ce qu'on veut faire d'un article recherché par son code.</summary>
    public class QueVeuxTu
    {
        public enum TAction
        {
            tkConsultOrCreateIfNotFound
        }
    }
}
