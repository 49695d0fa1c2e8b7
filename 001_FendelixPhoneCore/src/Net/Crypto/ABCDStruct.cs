/*
 * Four unsigned 32-bit fields, A to D, kept together as a value type.
 */
namespace Fendelix.Phone.Core.Net.Crypto
{
    internal struct ABCDStruct
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }
}
