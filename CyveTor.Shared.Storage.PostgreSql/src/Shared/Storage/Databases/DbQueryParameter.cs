namespace Shared.Storage.Databases
{
    public class DbQueryParameter
    {
        public string Name { get; }

        public object Value { get; }

        private DbQueryParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public static DbQueryParameter Create(string name, object value)
        {
            return new DbQueryParameter(name, value);
        }
    }
}
