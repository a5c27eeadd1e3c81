using System;
using System.Data;
using System.Globalization;

namespace RepGestionSQL
{
    /// <summary>
    /// Lecteur qui convertit au lieu de seulement transtyper : GetString d'une colonne numérique donne
    /// son texte invariant (NULL donne null), GetInt16/32/64, GetDecimal… convertissent la valeur.
    /// </summary>
    public class LecteurConvertisseur : IDataReader
    {
        private readonly IDataReader _R;

        public LecteurConvertisseur(IDataReader r)
        {
            _R = r;
        }

        private object V(int i)
        {
            var v = _R.GetValue(i);
            return v is DBNull ? null : v;
        }

        public string GetString(int i) { var v = V(i); return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture); }
        public short GetInt16(int i) { return Convert.ToInt16(V(i), CultureInfo.InvariantCulture); }
        public int GetInt32(int i) { return Convert.ToInt32(V(i), CultureInfo.InvariantCulture); }
        public long GetInt64(int i) { return Convert.ToInt64(V(i), CultureInfo.InvariantCulture); }
        public decimal GetDecimal(int i) { return Convert.ToDecimal(V(i), CultureInfo.InvariantCulture); }
        public double GetDouble(int i) { return Convert.ToDouble(V(i), CultureInfo.InvariantCulture); }
        public float GetFloat(int i) { return Convert.ToSingle(V(i), CultureInfo.InvariantCulture); }
        public bool GetBoolean(int i) { return Convert.ToBoolean(V(i), CultureInfo.InvariantCulture); }
        public DateTime GetDateTime(int i) { return Convert.ToDateTime(V(i), CultureInfo.InvariantCulture); }

        public object this[int i] { get { return _R[i]; } }
        public object this[string name] { get { return _R[name]; } }
        public int Depth { get { return _R.Depth; } }
        public bool IsClosed { get { return _R.IsClosed; } }
        public int RecordsAffected { get { return _R.RecordsAffected; } }
        public int FieldCount { get { return _R.FieldCount; } }
        public void Close() { _R.Close(); }
        public void Dispose() { _R.Dispose(); }
        public DataTable GetSchemaTable() { return _R.GetSchemaTable(); }
        public bool NextResult() { return _R.NextResult(); }
        public bool Read() { return _R.Read(); }
        public byte GetByte(int i) { return Convert.ToByte(V(i), CultureInfo.InvariantCulture); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return _R.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public char GetChar(int i) { return _R.GetChar(i); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return _R.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return _R.GetData(i); }
        public string GetDataTypeName(int i) { return _R.GetDataTypeName(i); }
        public Type GetFieldType(int i) { return _R.GetFieldType(i); }
        public Guid GetGuid(int i) { return _R.GetGuid(i); }
        public string GetName(int i) { return _R.GetName(i); }
        public int GetOrdinal(string name) { return _R.GetOrdinal(name); }
        public object GetValue(int i) { return _R.GetValue(i); }
        public int GetValues(object[] values) { return _R.GetValues(values); }
        public bool IsDBNull(int i) { return _R.IsDBNull(i); }
    }
}
