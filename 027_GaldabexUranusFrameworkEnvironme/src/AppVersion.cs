/*
 * Holds a four-part version whose fields default to zero and print dot-separated in declaration
 * order, so 1, 2, 3, 4 gives 1.2.3.4.
 */
namespace Galdabex.Uranus.Framework.Environment
{
    using System.Text;

    public class AppVersion
    {
        public int Major { get; set; } = 0;

        public int Minor1 { get; set; } = 0;

        public int Minor2 { get; set; } = 0;

        public int Build { get; set; } = 0;

        public override string ToString()
        {
            return new StringBuilder().AppendFormat("{0}.{1}.{2}.{3}", this.Major, this.Minor1, this.Minor2, this.Build).ToString();
        }
    }
}
