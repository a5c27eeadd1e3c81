namespace RepCommon.Constantes
{
    /// <summary>Priorité d'une instruction envoyée au réplicateur.</summary>
    public enum RepPriorities
    {
        rpHaute
    }
}
