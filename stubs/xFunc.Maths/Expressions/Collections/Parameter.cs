// Replaces the xFunc.Maths library: a named variable value; graphs keep the instance and change its Value.
namespace xFunc.Maths.Expressions.Collections
{
    public class Parameter
    {
        private double value;

        public Parameter(string name, double value)
        {
            Name = name;
            Value = value;
        }

        internal Parameter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public double Value
        {
            get { return value; }
            set { this.value = value; HasValue = true; }
        }

        internal bool HasValue { get; private set; }
    }
}
