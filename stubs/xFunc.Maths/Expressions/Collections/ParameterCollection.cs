// Replaces the xFunc.Maths library: the variables of an evaluation, by name.
using System.Collections.Generic;

namespace xFunc.Maths.Expressions.Collections
{
    public class ParameterCollection
    {
        private readonly Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>();

        public double this[string name]
        {
            get { return parameters[name].Value; }
            set
            {
                if (parameters.TryGetValue(name, out Parameter p))
                    p.Value = value;
                else
                    parameters[name] = new Parameter(name, value);
            }
        }

        public void Add(Parameter parameter)
        {
            parameters[parameter.Name] = parameter;
        }

        /// <summary>Registers a variable that has no value yet.</summary>
        public void Add(string name)
        {
            if (!parameters.ContainsKey(name))
                parameters[name] = new Parameter(name);
        }

        /// <summary>
        /// A new collection of the same Parameter objects (for sum, product, integral and solve):
        /// Add a new Parameter to the copy to bind a name without changing the caller's values.
        /// </summary>
        internal ParameterCollection Copy()
        {
            var copy = new ParameterCollection();
            foreach (var p in parameters.Values)
                copy.parameters[p.Name] = p;
            return copy;
        }

        internal Parameter Find(string name)
        {
            parameters.TryGetValue(name, out Parameter p);
            return p;
        }
    }
}
