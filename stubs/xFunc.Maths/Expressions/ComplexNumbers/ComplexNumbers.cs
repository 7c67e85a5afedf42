// Replaces the xFunc.Maths library: the imaginary unit i and the real part, imaginary part and phase.
using System.Numerics;

namespace xFunc.Maths.Expressions.ComplexNumbers
{
    /// <summary>The imaginary unit i (a Variable, so the editor shows and re-parses it as "i").</summary>
    public class ComplexNumber : Variable
    {
        public ComplexNumber() : base("i") { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Complex.ImaginaryOne;
        }
    }

    public class Re : UnaryExpression
    {
        public Re(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.ToComplex(Argument.Execute(parameters)).Real;
        }
    }

    public class Im : UnaryExpression
    {
        public Im(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.ToComplex(Argument.Execute(parameters)).Imaginary;
        }
    }

    /// <summary>arg(z), in the angle unit of the parameters.</summary>
    public class Phase : UnaryExpression
    {
        public Phase(IExpression argument) : base(argument) { }

        internal override string Name => "arg";

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.FromRadian(Calc.ToComplex(Argument.Execute(parameters)).Phase, parameters);
        }
    }
}
