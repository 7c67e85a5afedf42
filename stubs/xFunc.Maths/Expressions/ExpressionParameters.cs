// Replaces the xFunc.Maths library: what an evaluation reads (angle unit, variables, user functions).
using xFunc.Maths.Expressions.Collections;

namespace xFunc.Maths.Expressions
{
    public class ExpressionParameters
    {
        public ExpressionParameters() : this(AngleMeasurement.Radian)
        {
        }

        public ExpressionParameters(AngleMeasurement angleMeasurement)
            : this(angleMeasurement, new ParameterCollection(), new FunctionCollection())
        {
        }

        public ExpressionParameters(AngleMeasurement angleMeasurement, ParameterCollection variables, FunctionCollection functions)
        {
            AngleMeasurement = angleMeasurement;
            Variables = variables ?? new ParameterCollection();
            Functions = functions ?? new FunctionCollection();
        }

        public AngleMeasurement AngleMeasurement { get; set; }

        public ParameterCollection Variables { get; }

        public FunctionCollection Functions { get; }
    }
}
