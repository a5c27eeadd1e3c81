using System.Data;

namespace RepGestionSQL
{
    /// <summary>La ligne courante passée au rappel de ContexteMetier.SQLReader.</summary>
    public class LigneSQL
    {
        public IDataReader DataReader { get; private set; }

        public LigneSQL(IDataReader dataReader)
        {
            DataReader = dataReader;
        }
    }
}
