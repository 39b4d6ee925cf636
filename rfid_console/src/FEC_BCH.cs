using System;

namespace rfid_console
{
    /// <summary>
    /// A binary BCH code over GF(2^7), shortened to n bits with k data bits, correcting t bit
    /// errors: new FEC_BCH(96, 4, 68). A codeword is the k data bits followed by the n - k parity
    /// bits, packed most significant bit first from byte 0; bit i is the coefficient of x^(n-1-i).
    /// </summary>
    public class FEC_BCH
    {
        const int FIELD_SIZE = 127;             // GF(2^7) without 0, primitive polynomial x^7 + x^3 + 1
        readonly int n, t, k;
        readonly int[] exp = new int[2 * FIELD_SIZE];
        readonly int[] log = new int[FIELD_SIZE + 1];
        readonly int[] generator;               // coefficient of x^j at [j], each 0 or 1

        public FEC_BCH(int n, int t, int k)
        {
            this.n = n;
            this.t = t;
            this.k = k;
            for (int i = 0, x = 1; i < 2 * FIELD_SIZE; i++, x = (x << 1) ^ ((x & 0x40) != 0 ? 0x89 : 0))
            {
                exp[i] = x;
                if (i < FIELD_SIZE)
                    log[x] = i;
            }

            // g(x) is the product of (x - a^r) over the roots a^1 .. a^2t and their conjugates.
            bool[] isRoot = new bool[FIELD_SIZE];
            for (int i = 1; i <= 2 * t; i++)
                for (int r = i % FIELD_SIZE; !isRoot[r]; r = r * 2 % FIELD_SIZE)
                    isRoot[r] = true;
            generator = new int[] { 1 };
            for (int r = 0; r < FIELD_SIZE; r++)
            {
                if (!isRoot[r])
                    continue;
                int[] product = new int[generator.Length + 1];
                for (int j = 0; j < generator.Length; j++)
                {
                    product[j + 1] ^= generator[j];
                    product[j] ^= Multiply(generator[j], exp[r]);
                }
                generator = product;
            }
            if (n > FIELD_SIZE || generator.Length - 1 != n - k)
                throw new ArgumentException(string.Format("No BCH code over GF(128) with n = {0}, t = {1}, k = {2}.", n, t, k));
        }

        /// <summary>
        /// Gives the n-bit codeword of the first k bits of data.
        /// </summary>
        public void encode(byte[] data, out byte[] codeword)
        {
            int[] bits = ToBits(data, n);
            int r = n - k;
            int[] remainder = new int[r];       // data(x) * x^r mod g(x), coefficient of x^j at [j]
            for (int i = 0; i < k; i++)
            {
                int feedback = bits[i] ^ remainder[r - 1];
                for (int j = r - 1; j > 0; j--)
                    remainder[j] = remainder[j - 1] ^ (feedback & generator[j]);
                remainder[0] = feedback & generator[0];
            }
            for (int j = 0; j < r; j++)
                bits[k + j] = remainder[r - 1 - j];
            codeword = ToBytes(bits, n);
        }

        /// <summary>
        /// Corrects up to t bit errors in the first n bits of received. correctedErrors is the
        /// number corrected, or -1 when the word has more errors than the code can correct; the
        /// word is then given back unchanged. message is the k data bits of the word.
        /// </summary>
        public void decode(byte[] received, out byte[] corrected, out int correctedErrors, out byte[] message)
        {
            int[] bits = ToBits(received, n);
            int[] syndrome = new int[2 * t + 1];
            bool clean = true;
            for (int j = 1; j <= 2 * t; j++)
            {
                for (int i = 0; i < n; i++)
                    if (bits[i] != 0)
                        syndrome[j] ^= exp[j * (n - 1 - i) % FIELD_SIZE];
                clean &= syndrome[j] == 0;
            }

            correctedErrors = 0;
            if (!clean)
            {
                // Berlekamp-Massey: the error locator polynomial, whose roots are a^-p for each
                // error at x^p.
                int[] locator = new int[2 * t + 2];
                int[] previous = new int[2 * t + 2];
                locator[0] = previous[0] = 1;
                int degree = 0, shift = 1, previousDiscrepancy = 1;
                for (int step = 0; step < 2 * t; step++)
                {
                    int discrepancy = syndrome[step + 1];
                    for (int i = 1; i <= degree; i++)
                        discrepancy ^= Multiply(locator[i], syndrome[step + 1 - i]);
                    if (discrepancy == 0)
                    {
                        shift++;
                        continue;
                    }
                    int[] before = (int[])locator.Clone();
                    int scale = Multiply(discrepancy, exp[FIELD_SIZE - log[previousDiscrepancy]]);
                    for (int i = 0; i + shift < locator.Length; i++)
                        locator[i + shift] ^= Multiply(scale, previous[i]);
                    if (2 * degree <= step)
                    {
                        degree = step + 1 - degree;
                        previous = before;
                        previousDiscrepancy = discrepancy;
                        shift = 1;
                    }
                    else
                        shift++;
                }

                // Chien search over the n positions of the shortened word.
                int[] flips = new int[n];
                int found = 0;
                for (int p = 0; p < n && degree <= t; p++)
                {
                    int sum = 0;
                    for (int i = 0; i <= degree; i++)
                        sum ^= Multiply(locator[i], exp[(FIELD_SIZE - p * i % FIELD_SIZE) % FIELD_SIZE]);
                    if (sum == 0)
                    {
                        flips[n - 1 - p] = 1;
                        found++;
                    }
                }
                if (degree > t || found != degree)
                    correctedErrors = -1;
                else
                {
                    for (int i = 0; i < n; i++)
                        bits[i] ^= flips[i];
                    correctedErrors = found;
                }
            }
            corrected = ToBytes(bits, n);
            message = ToBytes(bits, k);
        }

        int Multiply(int a, int b)
        {
            return (a == 0 || b == 0) ? 0 : exp[log[a] + log[b]];
        }

        static int[] ToBits(byte[] bytes, int count)
        {
            int[] bits = new int[count];
            for (int i = 0; i < count && i / 8 < bytes.Length; i++)
                bits[i] = (bytes[i / 8] >> (7 - i % 8)) & 1;
            return bits;
        }

        static byte[] ToBytes(int[] bits, int count)
        {
            byte[] bytes = new byte[(count + 7) / 8];
            for (int i = 0; i < count; i++)
                bytes[i / 8] |= (byte)(bits[i] << (7 - i % 8));
            return bytes;
        }
    }
}
