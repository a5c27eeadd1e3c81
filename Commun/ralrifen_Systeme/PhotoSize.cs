namespace ralrifen_Systeme
{
    /// <summary>La taille d'une photo demandée.</summary>
    public enum PhotoSize
    {
        tsPhotoOriginale
    }
}
