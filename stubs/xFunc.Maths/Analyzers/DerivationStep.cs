// Replaces the xFunc.Maths library: the derivation-step types the project names (no member is used).
namespace xFunc.Maths.Analyzers
{
    public class DerivationStep
    {
    }

    public enum DerivationRule
    {
        None
    }
}
