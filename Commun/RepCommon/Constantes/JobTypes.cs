namespace RepCommon.Constantes
{
    /// <summary>Nature d'une tâche envoyée au réplicateur.</summary>
    public enum JobTypes
    {
        jtReplication
    }
}
