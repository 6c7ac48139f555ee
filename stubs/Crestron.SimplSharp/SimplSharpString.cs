// Stand-in for the Crestron SDK's SimplSharpString, which no registry serves: a string that
// SIMPL+ and SIMPL# pass between them.
namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string value;

        private SimplSharpString(string value)
        {
            this.value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return value;
        }
    }
}
