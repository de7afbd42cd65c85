using System;

namespace SignalStudio.Engine
{
	/// <summary>
	/// Linear feedback shift register that produces one bit (0 or 1) per byte. The register state
	/// is kept in the seed, so successive Generate calls continue one unbroken sequence.
	/// </summary>
	public class PN
	{

		// Must be initialized before calling "Generate".  This is the 'pattern' of 
		// length _n_ where each byte is ceither 0 or 1.

		private byte[]
			m_seed;

		public byte[] Seed
		{
			get { return m_seed; }
			set { m_seed = value; }
		}

		// The exact format of this array is defined in the initializer below.  
		byte[] m_taps;

		int
			m_shift = 0;		// place where we return PN values
		bool
			inv;

		public int Shift
		{
			get { return m_shift; }
			set { m_shift = value; }
		}

		byte[] bufferBytePN = new byte[0];
		byte[] bufByte = new byte[0];

		/**
		 * An implemenation of a (maximal-length) pseudo-random (PN) sequence generator.
		 */
		public PN(int n, int[] userSeed, int[] feedbackTaps, int shift)
		{
			init(n, userSeed, feedbackTaps, shift);
		}


		public PN(int n, int[] userSeed, int[] feedbackTaps)
			: this(n, userSeed, feedbackTaps, 0)
		{
		}

		/// <summary>
		/// Register lengths outside 3 to 31 fall back to 9. For lengths 15, 23, 29 and 31, every
		/// output bit is inverted.
		/// </summary>
		public PN(int n, int[] userSeed, int shift)
		{
			// These are maximal-length taps.

			// The taps are given in relation to the 
			// length of the sequences.  A tap with value 3 for an LFSR of length 5
			// would mean that the tap should be on the digit on position 2 (to get
			// the desired full-length sequence).

			int[] taps = null;

			int len = n;
			switch (len)
			{
				case 3:
					taps = new int[] { 3, 1 };
					inv = false;
					break;
				case 4:
					taps = new int[] { 4, 1 };
					inv = false;
					break;
				case 5:
					taps = new int[] { 5, 2 };
					inv = false;
					break;
				case 6:
					taps = new int[] { 6, 1 };
					inv = false;
					break;
				case 7:
					taps = new int[] { 7, 1 };
					inv = false;
					break;
				case 8:
					taps = new int[] { 8, 4, 3, 2 };
					inv = false;
					break;
				case 9:
					taps = new int[] { 9, 5 };
					inv = false;
					break;
				case 10:
					taps = new int[] { 10, 3 };
					inv = false;
					break;
				case 11:
					taps = new int[] { 11, 9 };
					inv = false;
					break;
				case 12:
					taps = new int[] { 12, 6, 4, 1 };
					inv = false;
					break;
				case 13:
					taps = new int[] { 13, 4, 3, 1 };
					inv = false;
					break;
				case 14:
					taps = new int[] { 14, 12, 2, 1 };
					inv = false;
					break;
				case 15:
					taps = new int[] { 15, 14 };
					inv = true;
					break;
				case 16:
					taps = new int[] { 16, 12, 3, 1 };
					inv = false;
					break;
				case 17:
					taps = new int[] { 17, 3 };
					inv = false;
					break;
				case 18:
					taps = new int[] { 18, 7 };
					inv = false;
					break;
				case 19:
					taps = new int[] { 19, 5, 2, 1 };
					inv = false;
					break;
				case 20:
					taps = new int[] { 20, 3 };
					inv = false;
					break;
				case 21:
					taps = new int[] { 21, 2 };
					inv = false;
					break;
				case 22:
					taps = new int[] { 22, 1 };
					inv = false;
					break;
				case 23:
					taps = new int[] { 23, 18 };
					inv = true;
					break;
				case 24:
					taps = new int[] { 24, 7, 2 };
					inv = false;
					break;
				case 25:
					taps = new int[] { 25, 3 };
					inv = false;
					break;
				case 26:
					taps = new int[] { 26, 6, 2, 1 };
					inv = false;
					break;
				case 27:
					taps = new int[] { 27, 5, 2, 1 };
					inv = false;
					break;
				case 28:
					taps = new int[] { 28, 3 };
					inv = false;
					break;
				case 29:
					taps = new int[] { 29, 27 };
					inv = true;
					break;
				case 30:
					taps = new int[] { 30, 23, 2, 1 };
					inv = false;
					break;
				case 31:
					taps = new int[] { 31, 28 };
					inv = true;
					break;

				default:	// n == 9
					n = 9;
					taps = new int[] { 9, 5 };
					inv = false;
					break;
			}

			init(n, userSeed, taps, shift);
		}

		public PN(int n, int[] userSeed)
			: this(n, userSeed, 0)
		{

		}

		/// <summary>
		/// The one-element seed is padded with ones up to length n.
		/// </summary>
		public PN(int n, int shift)
			: this(n, new int[] { 1 }, shift)
		{
		}

		public PN(int n)
			: this(n, 0)
		{
		}

		private void init(int n, int[] userSeed, int[] feedbackTaps, int shift)
		{
			// Craft the seed array.
			if (userSeed.Length < n)
			{
				int
					fill;

				// Expand the shorter array to the proper length, keeping the
				// user's values and filling empty values with '1'.

				int[] original = userSeed;

				// userSeed must hold at least one value, since element 0 is read. Both branches
				// pad the missing positions with 1.
				if (userSeed[0] == 1)
				{
					userSeed = new int[n];
					fill = 1;
				}
				else
				{
					userSeed = new int[n];
					fill = 1;
				}

				for (int i = 0; i < userSeed.Length; i++)
					userSeed[i] = i < original.Length ? original[i] : fill;

			}

			// Only the first n values of a longer seed are kept.
			m_seed = new byte[n];

			for (int i = 0; i < m_seed.Length; i++)
				m_seed[i] = (byte)userSeed[i];

			// Each tap t is stored as n - t, its offset into the last n bits. For n = 5 and taps
			// {5, 2} the offsets are {0, 3}, so bit i is bit i-5 XOR bit i-2.
			m_taps = new byte[feedbackTaps.Length];

			// Copy over the taps for the values we'll need to XOR for the next
			// iteration.
			for (int i = 0; i < feedbackTaps.Length; i++)
				m_taps[i] = (byte)(n - feedbackTaps[i]);

			m_shift = shift;
		}

		/**
		 * Generate a bit sequence filling the given array.
		 */
		public void Generate(byte[] sequence)
		{

			if (sequence == null)
				throw new ArgumentNullException("sequence");

			int depth = m_seed.Length;

			// Shorter buffers go through Generate2, because this path needs room for the seed plus
			// the shift.
			if (sequence.Length < depth + m_shift)
			{
				Generate2(sequence);
				return;
			}

			// Copy the seed to seed the first run of the PN algorithm.
			Array.Copy(m_seed, sequence, depth);

			int
				i1;

			// If there is a shift specified, then we need to move one length of 
			// the seed and provide enough values for that shift.


			byte
				v;

			// Runs the register m_shift extra steps, then drops the first m_shift bits so the
			// output starts that far along the sequence. The shift applies to the first call only.
			if (m_shift > 0)
			{
				// Extend the PN sequence 'm_shift' number of values using 
				// 'm_depth' values after the ones we have from the seed.
				for (i1 = depth; i1 < depth + m_shift; i1++)
				{
					v = 0;
					for (int j = 0; j < m_taps.Length; j++)
						v ^= sequence[m_taps[j] + i1 - depth];
					sequence[i1] = v;
				}

				// Shift back down.  That is, take all the values after the seed and
				// shift them to the front of the seed.

				int i2;

				for (i2 = 0; i2 < depth; i2++)
					sequence[i2] = sequence[i2 + m_shift];

				// Remove our shift.
				m_shift = 0;
			}

			int
				ix;

			// Now we have 'depth' values in the seed and an extra buffer of 'depth' 
			// values.  Next we need to compute the PN values for the rest of the sequence.

			for (ix = depth; ix < sequence.Length; ix++)
			{
				v = 0;

				// Use the appropriate values in the SRC register (i.e., our sequence so far)
				// to compute the next step using the feedback taps.  
				for (int i = 0; i < m_taps.Length; i++)
					v ^= sequence[m_taps[i] + ix - depth];

				sequence[ix] = v;
			}

			// For the next run, we want to save '_m_len_' number of values for the seed.	
			// So, we make a temporary array which can hold both the sequence and also
			// extra for the next PN algorithm.
			byte[] t = new byte[depth << 1];

			// Now copy the last 'm_depth' values of the sequence into the beginning of the t array.
			Array.Copy(sequence, sequence.Length - depth, t, 0, depth);

			// Now compute the next 'm_depth' values.	
			for (i1 = depth; i1 < depth << 1; i1++)
			{
				// The register runs depth steps past the output, and those bits become the seed.
				// The next call therefore starts with exactly the bit that would have followed.
				v = 0;

				// Use the appropriate values in the t array to make a new seed for the next repitition.
				for (int j = 0; j < m_taps.Length; j++)
					v ^= t[m_taps[j] + i1 - depth];

				t[i1] = v;
			}

			// Copy the last 'm_depth' values into the '_m_seed' array for the next 
			// re-initialization.
			Array.Copy(t, depth, m_seed, 0, depth);

			// Inversion touches only the output, after the seed is saved, so the stored state
			// stays uninverted.
			if (inv)
			{
				// Need to perform bit inversion?
				for (i1 = 0; i1 < sequence.Length; i1++)
					sequence[i1] ^= 1;
			}
		}

		/// <summary>
		/// Produces the same bits as Generate, built in a reusable buffer of shift + n + length
		/// bits. It works for any length, including one shorter than the register.
		/// </summary>
		public void Generate2(byte[] sequence)
		{
			if (sequence == null)
				throw new ArgumentNullException("sequence");

			if (sequence.Length == 0)
				return;  // nothing to generate... user mistake, silently ignore

			int n = m_seed.Length;
			// The buffer is reallocated only when that total changes.
			if (bufferBytePN.Length != m_shift + n + sequence.Length)
				bufferBytePN = new byte[m_shift + n + sequence.Length];

			byte[] sb = bufferBytePN;

			Array.Copy(m_seed, sb, n);
			for (int i = n; i < sb.Length; i++)
			{
				byte v = 0;
				for (int j = 0; j < m_taps.Length; j++)
					v ^= sb[m_taps[j] + i - n];
				sb[i] = v;
			}

			// The output skips the first m_shift bits, and the n bits right after it become the
			// next seed.
			Array.Copy(sb, m_shift, sequence, 0, sequence.Length);
			Array.Copy(sb, m_shift + sequence.Length, m_seed, 0, n);

			if (inv)
			{
				for (int i = 0; i < sequence.Length; i++)
					sequence[i] ^= 1;
			}

			m_shift = 0;  // clear initial shift
		}

		/// <summary>
		/// Every call with the same length returns the same internal array, so the next call
		/// overwrites the previous result.
		/// </summary>
		public byte[] Generate(int length)
		{
			if (bufByte.Length != length)
				bufByte = new byte[length];

			Generate(bufByte);

			return bufByte;

		}
	}
}
