// Stand-in for Java.Math.BigInteger: ValueOf and ToByteArray, which gives the two's-complement bytes
// big-endian in as few bytes as hold the value, as Java does.
using System;

namespace Java.Math
{
    public sealed class BigInteger
    {
        private readonly global::System.Numerics.BigInteger value;

        private BigInteger(global::System.Numerics.BigInteger value)
        {
            this.value = value;
        }

        public static BigInteger ValueOf(long val) => new BigInteger(val);

        public byte[] ToByteArray()
        {
            var bytes = value.ToByteArray();
            Array.Reverse(bytes);
            return bytes;
        }
    }
}
