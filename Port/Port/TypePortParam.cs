namespace Port
{
    /// <summary>Type de port des réglages (ParamPort) : valeurs de 0 à n-1, sans trou, ParamPort s'en sert d'index.</summary>
    public enum TypePortParam
    {
        Printer
    }
}
