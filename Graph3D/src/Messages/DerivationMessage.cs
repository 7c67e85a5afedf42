/*
 * Carries an expression, a variable and expression parameters for differentiation. GetRootStep
 * clones the expression, runs the Simplifier and then the Differentiator over it, and returns the
 * differentiator's RootStep.
 */
using GalaSoft.MvvmLight.Messaging;
using xFunc.Maths.Analyzers;
using xFunc.Maths.Expressions;
using xFunc.Maths.Extensions;
using System;

namespace Graph3D.Messages
{
    public class DerivationMessage : MessageBase
    {
        public DerivationMessage(IExpression expression, Variable variable, ExpressionParameters parameters)
        {
            // A TextExpression is rejected with ArgumentException, so it never reaches
            // GetRootStep.
            if (expression is TextExpression)
            {
                throw new ArgumentException();
            }

            this.Expression = expression;
            this.Parameters = parameters;
            this.Variable = variable;
        }

        public IExpression Expression { get; private set; }

        public ExpressionParameters Parameters { get; private set; }

        public Variable Variable { get; private set; }

        public DerivationStep GetRootStep()
        {
            try
            {
                var diff = new Differentiator(this.Parameters, this.Variable);
                var simplifier = new Simplifier();
                IExpression expr = this.Expression.Clone()
                                                  .Analyze<IExpression>(simplifier)
                                                  .Analyze<IExpression>(diff);
                return diff.RootStep;
            }
            catch (Exception e) 
            {
                // A failure while simplifying or differentiating only writes its message to the
                // console. The method then returns null, so callers must handle a null step.
                Console.WriteLine(e.Message);
            }
            return null;
        }
    }
}
