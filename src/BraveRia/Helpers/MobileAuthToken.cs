/*
 * Packs two GUIDs into a 36-byte token, encoded as Base64, that carries a small checksum, and
 * checks such a token. Create writes both GUIDs, a 16-bit value made from their byte sums, and a
 * check byte. Validate recomputes the same values and also requires byte 34 to be zero.
 */
using System;
using System.Buffers.Binary;

namespace BraveRia.Helpers
{
	public static class MobileAuthToken
	{
		public static string Create(Guid id1, Guid id2)
		{
			Span<byte> buffer = stackalloc byte[36];

			id1.TryWriteBytes(buffer);
			id2.TryWriteBytes(buffer.Slice(16));

			// Each sum is at most 16 * 255 = 4080, so the ushort never wraps.
			ushort sum1 = 0;
			ushort sum2 = 0;

			for (int i = 0; i < 16; i++)
				sum1 += buffer[i];

			for (int i = 16; i < 32; i++)
				sum2 += buffer[i];

			var sum = (ushort)(sum1 ^ sum2);

			// The low byte goes first, which matches the little-endian read in Validate.
			buffer[32] = (byte)(sum & 0x00FF);
			buffer[33] = (byte)(sum >> 8);

			buffer[35] = (byte)(buffer[32] ^ buffer[33]);

			var key = Convert.ToBase64String(buffer, Base64FormattingOptions.None);

			return key;
		}

		public static bool Validate(string key, out Guid id1, out Guid id2)
		{
			byte[] buffer;
			
			try
			{
				buffer = Convert.FromBase64String(key);

				if (buffer.Length != 36)
					throw new FormatException();

				id1 = new Guid(buffer.AsSpan().Slice(0, 16));
				id2 = new Guid(buffer.AsSpan().Slice(16, 16));
			}
			catch
			{
				id1 = Guid.Empty;
				id2 = Guid.Empty;
				return false;
			}

			ushort sum1 = 0;
			ushort sum2 = 0;

			for (int i = 0; i < 16; i++)
				sum1 += buffer[i];

			for (int i = 16; i < 32; i++)
				sum2 += buffer[i];

			var sum = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan().Slice(32, 2));

			// The ids are already filled in here, so a checksum mismatch returns false with
			// non-empty ids.
			var correct =
				sum == (ushort)(sum1 ^ sum2) &&
				buffer[34] == 0 &&
				buffer[35] == (byte)(buffer[32] ^ buffer[33]);

			return correct;
		}


	}
}
