namespace RepGestionBase.Replication
{
    public class Field
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public Field(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
