namespace ralrifen_Clients
{
    /// <summary>Un code-barres d'une carte client.</summary>
    public class CodeCarte
    {
        public string Code;
    }
}
