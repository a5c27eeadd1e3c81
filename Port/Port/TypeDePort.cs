namespace Port
{
    /// <summary>Nature du port d'un périphérique de caisse.</summary>
    public enum TypeDePort
    {
        Printer
    }
}
