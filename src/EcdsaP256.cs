/*
 * Verifies ECDSA signatures over P-256 with SHA-256 using affine BigInteger point arithmetic.
 * Verify takes the public point from the last 65 bytes of an SPKI blob and r and s from a DER
 * sequence. It checks that both lie in range and that the point is on the curve, then computes
 * u1·G + u2·Q and compares that point's x mod N with r. Any parse or arithmetic exception is
 * caught and turned into false.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Aldeto
{
    // ECDSA P-256 with SHA-256 verification, self-contained (no CNG dependency).
    // Uses affine arithmetic with BigInteger.
    internal static class EcdsaP256
    {
        /// <summary>
        /// Inf marks the identity element; its X and Y are ignored.
        /// </summary>
        private readonly record struct Pt(BigInteger X, BigInteger Y, bool Inf);

        private static readonly BigInteger P =
            Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        private static readonly BigInteger A =
            Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC");
        private static readonly BigInteger B =
            Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        private static readonly BigInteger N =
            Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        private static readonly BigInteger Gx =
            Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
        private static readonly BigInteger Gy =
            Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");
        private static readonly Pt Infinity = new(BigInteger.Zero, BigInteger.Zero, true);

        /// <summary>
        /// For example, Hex("FF") parses "0FF" as 255; without the leading 0 the top bit would make
        /// it -1.
        /// </summary>
        private static BigInteger Hex(string h) =>
            BigInteger.Parse("0" + h, NumberStyles.HexNumber); // leading 0 keeps it positive

        /// <summary>
        /// In C#, % keeps the dividend's sign, so -3 % P is -3, and adding P maps it to P - 3.
        /// </summary>
        private static BigInteger ModP(BigInteger x) { x %= P; return x.Sign < 0 ? x + P : x; }
        private static BigInteger ModN(BigInteger x) { x %= N; return x.Sign < 0 ? x + N : x; }

        /// <summary>
        /// Extended Euclid on (a mod m, m). For a=3, m=7 the quotients are 0, 2, 3 and x0 ends at
        /// -2, which normalises to 5, and 3·5 = 15 ≡ 1 (mod 7).
        /// </summary>
        private static BigInteger ModInverse(BigInteger a, BigInteger m)
        {
            BigInteger t0 = (a % m + m) % m, t1 = m;
            BigInteger x0 = BigInteger.One, x1 = BigInteger.Zero;
            while (t1 != 0)
            {
                BigInteger q = t0 / t1;
                (t0, t1) = (t1, t0 - q * t1);
                (x0, x1) = (x1, x0 - q * x1);
            }
            return (x0 % m + m) % m;
        }

        private static Pt Double(Pt p)
        {
            // A zero Y gives a vertical tangent, so doubling yields the point at infinity.
            if (p.Inf || p.Y.IsZero) return Infinity;
            BigInteger s = ModP((3 * p.X * p.X + A) * ModInverse(ModP(2 * p.Y), P));
            BigInteger x = ModP(s * s - 2 * p.X);
            BigInteger y = ModP(s * (p.X - x) - p.Y);
            return new Pt(x, y, false);
        }

        private static Pt Add(Pt p, Pt q)
        {
            if (p.Inf) return q;
            if (q.Inf) return p;
            // Equal x means q is either p or its negation: negation sums to infinity, otherwise
            // the chord degenerates into a tangent.
            if (p.X == q.X)
            {
                if (ModP(p.Y + q.Y).IsZero) return Infinity;
                return Double(p);
            }
            BigInteger s = ModP((q.Y - p.Y) * ModInverse(ModP(q.X - p.X), P));
            BigInteger x = ModP(s * s - p.X - q.X);
            BigInteger y = ModP(s * (p.X - x) - p.Y);
            return new Pt(x, y, false);
        }

        // Double-and-add, LSB first (k is the public scalar u1/u2, no side-channel concern).
        private static Pt Mul(BigInteger k, Pt p)
        {
            // For k = 5 (binary 101), bit 0 adds p to r, bit 1 only doubles, and bit 2 adds 4p,
            // giving r = 5p.
            Pt r = Infinity;
            while (k.Sign > 0)
            {
                if (!k.IsEven) r = Add(r, p);
                p = Double(p);
                k >>= 1;
            }
            return r;
        }

        private static BigInteger BeToPositive(ReadOnlySpan<byte> be)
        {
            // A trailing zero byte keeps the top bit clear. For example, {0x80} becomes
            // little-endian {0x80, 0x00} = 128 instead of -128.
            Span<byte> le = stackalloc byte[be.Length + 1];
            for (int i = 0; i < be.Length; i++) le[i] = be[be.Length - 1 - i];
            le[be.Length] = 0; // force positive
            return new BigInteger(le.ToArray());
        }

        public static bool Verify(byte[] spki, byte[] message, byte[] derSig)
        {
            try
            {
                Pt Q = ParseSpkiPoint(spki);
                // Coordinates must lie in [0, P) and satisfy y² = x³ + ax + b, or the point is
                // rejected before any arithmetic.
                if (Q.Inf || Q.X < 0 || Q.X >= P || Q.Y < 0 || Q.Y >= P) return false;
                if (ModP(Q.Y * Q.Y) != ModP(Q.X * Q.X * Q.X + A * Q.X + B)) return false;

                var (r, s) = ParseDerSig(derSig);
                // Both r and s must lie in [1, N-1]; s = 0 would have no inverse.
                if (r <= 0 || r >= N || s <= 0 || s >= N) return false;

                // The curve order and the digest are both 256 bits, so the hash is used whole
                // without truncation.
                BigInteger z = BeToPositive(SHA256.HashData(message));
                BigInteger w = ModInverse(s, N);
                BigInteger u1 = ModN(z * w);
                BigInteger u2 = ModN(r * w);

                Pt G = new(Gx, Gy, false);
                Pt R = Add(Mul(u1, G), Mul(u2, Q));
                if (R.Inf) return false;
                return ModN(R.X) == r;
            }
            catch
            {
                return false;
            }
        }

        // SPKI for EC public key: SEQUENCE { SEQUENCE { OID ecPublicKey, OID prime256v1 }, BIT STRING { 0x04 || X || Y } }.
        // The uncompressed point is the last 65 bytes.
        private static Pt ParseSpkiPoint(byte[] spki)
        {
            if (spki.Length < 65) throw new FormatException("SPKI demasiado corto.");
            // Only the trailing 65 bytes are examined; the header and algorithm identifiers before
            // them are not checked.
            int start = spki.Length - 65;
            if (spki[start] != 0x04) throw new FormatException("Punto P-256 no esta sin comprimir.");
            BigInteger x = BeToPositive(spki.AsSpan(start + 1, 32));
            BigInteger y = BeToPositive(spki.AsSpan(start + 33, 32));
            return new Pt(x, y, false);
        }

        private static (BigInteger r, BigInteger s) ParseDerSig(byte[] der)
        {
            int pos = 0;
            if (der[pos++] != 0x30) throw new FormatException("Firma DER: falta SEQUENCE.");
            ReadLen(der, ref pos);
            if (der[pos++] != 0x02) throw new FormatException("Firma DER: falta INTEGER r.");
            int rLen = ReadLen(der, ref pos);
            // DER may prefix a 00 byte to keep an INTEGER positive; leading zeros do not change
            // the parsed value.
            BigInteger r = BeToPositive(der.AsSpan(pos, rLen));
            pos += rLen;
            if (der[pos++] != 0x02) throw new FormatException("Firma DER: falta INTEGER s.");
            int sLen = ReadLen(der, ref pos);
            BigInteger s = BeToPositive(der.AsSpan(pos, sLen));
            return (r, s);
        }

        /// <summary>
        /// Short form returns the byte itself, e.g. 0x47 gives 71. Long form uses the low 7 bits as
        /// a byte count, e.g. 0x81 0xC8 gives 200.
        /// </summary>
        private static int ReadLen(byte[] d, ref int pos)
        {
            int first = d[pos++];
            if (first < 0x80) return first;
            int n = first & 0x7F;
            int len = 0;
            for (int i = 0; i < n; i++) len = (len << 8) | d[pos++];
            return len;
        }
    }
}
