namespace RepGestionBase
{
    public static class Parametre
    {
        /// <summary>L'utilisateur du poste : celui du premier contexte ouvert.</summary>
        public static Utilisateur CurrentUser { get; set; }
    }
}
