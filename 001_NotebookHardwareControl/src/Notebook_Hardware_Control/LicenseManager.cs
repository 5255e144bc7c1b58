/*
 * Loads, checks and saves a licence record, and once a serial passes, builds an unmanaged buffer
 * of derived values that other code reads through the public delegate callbacks. LoadLicense reads
 * four length-masked sections from a file in the application directory, decrypts them with
 * TripleDES, and hands the serial to ValidateSerial, which sets the static licenseValid flag and
 * the nextKey pair. A failed load deletes the file. A new instance then allocates nativeBuffer and
 * fills it through BuildNativeBuffer, which also sets LicenseSignature. SaveLicense writes the
 * layout LoadLicense reads, so the per-section mask formulas in the two must stay paired.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Notebook_Hardware_Control
{
	public class LicenseManager
	{
		public const int SerialLength = 50;

		public const int SegmentLength = 5;

		/// <summary>
		/// Upper bound on the count decoded in ValidateSerial; a larger count makes validation
		/// fail.
		/// </summary>
		private const int MaxSerialCount = 1000;

		private MainForm application = MainForm.Instance;

		/// <summary>
		/// Allocates and fills the 2048-byte buffer only if ValidateSerial already succeeded, so
		/// LoadLicense has to run before construction. The pointer is static and shared by all
		/// instances.
		/// </summary>
		public LicenseManager()
		{
			if (licenseValid)
			{
				nativeBuffer = Marshal.AllocHGlobal(2048);
				this.BuildNativeBuffer(RegistrationForm.SavedName, RegistrationForm.SavedCompany, RegistrationForm.StatusCode);
			}
		}

		/// <summary>
		/// Zeroing the pointer after freeing makes a second call do nothing.
		/// </summary>
		public void ReleaseNativeBuffer()
		{
			if (nativeBuffer != IntPtr.Zero)
			{
				try
				{
					Marshal.FreeHGlobal(nativeBuffer);
					nativeBuffer = IntPtr.Zero;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Returns the shared mixedIv array, which MixByte fills while BuildKey runs, so it holds
		/// the right IV only after the key has been built.
		/// </summary>
		private static byte[] GetMixedIv()
		{
			return mixedIv;
		}

		/// <summary>
		/// Derives one key byte from keyTable words and the two given bytes. Indices 0 to 23 shift
		/// to 3 to 26, and the eight multiples of three among them (3 to 24) fill mixedIv[0] to
		/// mixedIv[7]. For index 0: the shifted index is 3, shift is 3 and offset is 0, so high
		/// reads keyTable[6] and low reads keyTable[3] and keyTable[6].
		/// </summary>
		private static byte MixByte(int index, byte value, byte extra)
		{
			index += 3;
			int shift = index % 4;
			int offset = 3 - shift;
			byte high = (byte)(((long)keyTable[index + shift] ^ (value << index)) >> (shift * 8));
			byte low = (byte)((keyTable[index + offset] ^ keyTable[index - offset + shift]) >> (offset * 8));
			byte mixed = (byte)(high ^ low);
			if (index % 3 == 0)
			{
				mixedIv[index / 3 - 1] = mixed;
			}
			return (byte)(mixed ^ extra);
		}

		/// <summary>
		/// Produces (87 ^ 151) &gt;&gt; 3 = 192 &gt;&gt; 3 = 24 key bytes. position starts at 24 -
		/// 5 = 19 and grows by keyStep, so position - i runs 19, 21, 23 and so on.
		/// </summary>
		private static byte[] BuildKey()
		{
			byte[] key = new byte[(keySizeLow ^ keySizeHigh) >> keyStep];
			int position = key.Length - 5;
			for (int i = 0; i < key.Length; i++)
			{
				// Each byte goes through mixByteInvoker to MixByte, so building the key also fills
				// mixedIv as a side effect.
				key[i] = (byte)(AlertHelper.SubstitutionTable[AlertHelper.PermutationTable[position - 1]] ^ mixByteInvoker.Invoke(i, AlertHelper.PermutationTable[position - i], AlertHelper.PermutationTable[i ^ position]) ^ AlertHelper.PermutationTable[AlertHelper.SubstitutionTable[position - 1]]);
				position += keyStep;
			}
			return key;
		}

		/// <summary>
		/// Encrypts the UTF-16 bytes of the text with a 192-bit TripleDES key. The Key must be
		/// assigned before the IV is read, because BuildKey is what fills mixedIv.
		/// </summary>
		private static byte[] EncryptString(string value)
		{
			byte[] bytes = Encoding.Unicode.GetBytes(value);
			SymmetricAlgorithm symmetricAlgorithm = new TripleDESCryptoServiceProvider();
			symmetricAlgorithm.KeySize = keySizeLow ^ keySizeHigh;
			symmetricAlgorithm.Key = keyProvider.Invoke();
			symmetricAlgorithm.IV = ivProvider.Invoke();
			ICryptoTransform ct = symmetricAlgorithm.CreateEncryptor();
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, ct, CryptoStreamMode.Write);
			cryptoStream.Write(bytes, 0, bytes.Length);
			cryptoStream.FlushFinalBlock();
			return memoryStream.ToArray();
		}

		/// <summary>
		/// Encrypts a string built from name, count, seed, company and company length, turns the
		/// ciphertext into an int array, and copies it into the unmanaged buffer. It then hashes
		/// that buffer into LicenseSignature. Example seed for count 2: 2 &lt;&lt; 16 = 131072 and
		/// 2 &lt;&lt; 2 = 8, giving 131080.
		/// </summary>
		private void BuildNativeBuffer(string name, string company, ushort serialCount)
		{
			int seed = serialCount << 16;
			seed ^= serialCount << serialCount;
			ushort companyLength = (ushort)company.Length;
			// Concat turns the numbers into their decimal text, so the plaintext depends on the
			// count, seed and length values.
			byte[] data = encryptStringHandler.Invoke(string.Concat(new object[]
			{
				name,
				serialCount,
				seed,
				company,
				companyLength
			}));
			bool extended = false;
			int[] values;
			// Ciphertext over 100 bytes gets one int per byte. Shorter ciphertext doubles the
			// array, and the second half holds a parallel set of values.
			if (data.Length > 100)
			{
				values = new int[data.Length];
			}
			else
			{
				values = new int[data.Length * 2];
				extended = true;
			}
			int last = data.Length - 1;
			// The parity of the next-to-last byte picks which neighbour a zero byte is rebuilt
			// from.
			byte parity = data[data.Length - 2];
			// The first and last slots are skipped here and filled after the loop from entries
			// computed inside it.
			for (int i = 1; i < last; i++)
			{
				if (data[i] == 0)
				{
					if (parity % 2 == 0)
					{
						// The replacement is written back into data, so the next iteration's
						// data[i - 1] sees the rebuilt byte instead of zero.
						data[i] = (byte)(data[i + 1] ^ (data[i - 1] << i | data[i - 1]));
						values[i] = (data[i] * i) ^ (data[i] << i);
						if (extended)
						{
							values[data.Length + i] = (data[i] + i) ^ (data[i - 1] + (data[i] << i));
						}
					}
					else
					{
						data[i] = (byte)(data[i - 1] ^ (data[i + 1] << i | data[i + 1]));
						values[i] = (data[i] * i) ^ (data[i] << i);
						if (extended)
						{
							values[data.Length + i] = (data[i] + i) ^ (data[i + 1] + (data[i] << i));
						}
					}
				}
				else
				{
					values[i] = data[i] ^ (i << i) ^ (data[i - 1] << i);
					if (extended)
					{
						values[data.Length + i] = (data[i] + i) ^ (i << i) ^ (data[i - 1] << i);
					}
				}
			}
			// C# masks an int shift count to its low five bits, so any values[3] gives a shift of
			// 0 to 31.
			values[0] = values[1] ^ values[last] ^ (values[2] << values[3]);
			values[last] = values[0] ^ values[last - 1];
			if (extended)
			{
				values[data.Length] = values[last - 2] ^ values[last] ^ (values[5] << values[4]);
				values[values.Length - 1] = values[data.Length] ^ values[values.Length - 3];
			}
			// Records the length and counts, then returns the address eight bytes past the buffer
			// start, where the values are copied.
			IntPtr pointer = SetBufferInfo(values.Length, serialCount, companyLength);
			Marshal.Copy(values, 0, pointer, values.Length);
			LicenseSignature = AppendSerialInfo(ComputeChecksum());
		}

		/// <summary>
		/// Writes the length into the buffer's first int and stores the serial count and company
		/// length in statics for GetSerialNumbers. Data starts after two int-sized slots.
		/// </summary>
		private static IntPtr SetBufferInfo(int length, ushort numberSerials, ushort company)
		{
			int size = Marshal.SizeOf(typeof(int));
			dataLength = length;
			Marshal.WriteInt32(nativeBuffer, length);
			storedSerialCount = numberSerials;
			storedCompanyFlag = company;
			dataPointer = IntPtr.Add(nativeBuffer, size * 2);
			return dataPointer;
		}

		/// <summary>
		/// Reached through BufferInfoCallback. It returns zero pointer and length until
		/// BuildNativeBuffer has run.
		/// </summary>
		private static void GetBufferInfo(ref IntPtr pBuffer, ref int pBufferLength)
		{
			pBuffer = dataPointer;
			pBufferLength = dataLength;
		}

		/// <summary>
		/// Reduces the stored company length to a 0 or 1 flag.
		/// </summary>
		private static void GetSerialNumbers(ref ushort numberSerials, ref ushort company)
		{
			numberSerials = storedSerialCount;
			if (storedCompanyFlag == 0)
			{
				company = 0;
			}
			else
			{
				company = 1;
			}
		}

		/// <summary>
		/// SHA-1 yields 20 bytes. The array has 24 so AppendSerialInfo can fill the last four.
		/// </summary>
		private static byte[] ComputeChecksum()
		{
			int length = 0;
			IntPtr pointer = IntPtr.Zero;
			GetBufferInfo(ref pointer, ref length);
			byte[] data = new byte[length];
			Marshal.Copy(pointer, data, 0, length);
			HashAlgorithm hashAlgorithm = new SHA1Managed();
			byte[] hash = hashAlgorithm.ComputeHash(data);
			byte[] result = new byte[24];
			for (int i = 0; i < 20; i++)
			{
				result[i] = hash[i];
			}
			return result;
		}

		/// <summary>
		/// For count 5 and company 1: bytes[20] = 5 ^ 42 = 47, bytes[21] = 0 ^ 179 = 179, bytes[22]
		/// = 16 ^ 114 = 98 and bytes[23] = 128 ^ 80 = 208.
		/// </summary>
		private static byte[] AppendSerialInfo(byte[] bytes)
		{
			ushort numberSerials = 0;
			ushort company = 0;
			GetSerialNumbers(ref numberSerials, ref company);
			bytes[20] = (byte)((numberSerials & 15) ^ 42);
			bytes[21] = (byte)(((numberSerials >> 8) & 15) ^ 179);
			bytes[22] = (byte)((company << 4) ^ 114);
			bytes[23] = (byte)((company << 7) ^ 80);
			return bytes;
		}

		/// <summary>
		/// Reads four sections in order: key, name, company, serial. Each section is a header, a
		/// masked length and the bytes. Any exception leaves valid false, and the file is then
		/// deleted. LicenseFromFile becomes true as soon as the file exists, whether or not the
		/// serial passes.
		/// </summary>
		public static void LoadLicense(ref string name, ref string company, ref string serial, ref ushort serialCount, ref byte[] serialBytes)
		{
			bool valid = false;
			try
			{
				if (File.Exists(MainForm.AppDirectory + string.Intern(Literals.StringUnpacker.Unpack("", 1856637445))))
				{
					LicenseFromFile = true;
					using (FileStream fileStream = new FileStream(MainForm.AppDirectory + string.Intern(Literals.StringUnpacker.Unpack("", 1129861882)), FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						using (BinaryReader binaryReader = new BinaryReader(fileStream))
						{
							byte[] header = binaryReader.ReadBytes(9);
							// CreateHeader stores length ^ header[3] in header[6], so this XOR
							// recovers the full header length from 9 to 16. For a 13-byte header,
							// 4 padding bytes are skipped.
							binaryReader.BaseStream.Position += (header[6] ^ header[3]) - 9;
							// Each section uses its own mask built from header bytes, matching the
							// write in SaveLicense for the same section.
							int length = binaryReader.ReadInt32() ^ ((header[7] ^ header[2]) | (header[1] ^ header[8]) << 8 | (header[6] ^ header[4]) << 16 | (header[5] ^ header[0]) << 24);
							byte[] key = binaryReader.ReadBytes(length);

							header = binaryReader.ReadBytes(9);
							binaryReader.BaseStream.Position += (header[6] ^ header[3]) - 9;
							length = binaryReader.ReadInt32() ^ ((header[3] ^ header[0]) | (header[2] ^ header[1]) << 8 | (header[4] ^ header[8]) << 16 | (header[5] ^ header[0]) << 24);
							name = DecryptString(binaryReader.ReadBytes(length), key);

							header = binaryReader.ReadBytes(9);
							binaryReader.BaseStream.Position += (header[6] ^ header[3]) - 9;
							length = binaryReader.ReadInt32() ^ ((header[8] ^ header[2]) | (header[3] ^ header[5]) << 8 | (header[5] ^ header[7]) << 16 | (header[2] ^ header[3]) << 24);
							company = DecryptString(binaryReader.ReadBytes(length), key);

							header = binaryReader.ReadBytes(9);
							binaryReader.BaseStream.Position += (header[6] ^ header[3]) - 9;
							length = binaryReader.ReadInt32() ^ ((header[7] ^ header[0]) | (header[6] ^ header[1]) << 8 | (header[5] ^ header[3]) << 16 | (header[4] ^ header[7]) << 24);
							serial = DecryptString(binaryReader.ReadBytes(length), key);

							binaryReader.Close();
						}
						fileStream.Close();
					}
					if (name != "")
					{
						// 51 characters are four groups of twelve hex digits with separators at
						// 12, 25 and 38, which parse to 24 bytes.
						if (serial.Length == 51)
						{
							valid = ValidateSerial(ref serial, ref company, ref serialCount, ref serialBytes);
						}
					}
				}
			}
			catch
			{
			}
			if (!valid)
			{
				DeleteLicenseFile();
			}
		}

		public static void DeleteLicenseFile()
		{
			try
			{
				string file = MainForm.AppDirectory + string.Intern(Literals.StringUnpacker.Unpack("", 583530519));
				// Mono: Windows refuses to delete a running program's file, Linux does not; this path can name the mono binary
				if (file != MainForm.CurrentProcess.MainModule.FileName)
					File.Delete(file);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reached through NextKeyCallback. Both bytes are 60 until a serial validates; afterwards
		/// the second byte is the first XOR 1.
		/// </summary>
		private static byte GetNextKey(ref byte xorData)
		{
			xorData = nextKey[0];
			return nextKey[1];
		}

		/// <summary>
		/// Parses the hex groups into serialBytes, replaces serial with HashSerial's digit string,
		/// checks a two-byte checksum, and decodes a 15-bit count and a company bit. Any exception,
		/// including a bad hex pair, yields false.
		/// </summary>
		private static bool ValidateSerial(ref string serial, ref string company, ref ushort serialCount, ref byte[] serialBytes)
		{
			bool result = false;
			nextKey[0] = 60;
			nextKey[1] = nextKey[0];
			try
			{
				int index = 0;
				for (int position = 0; position < serial.Length - 1; position += 2)
				{
					// Bumping the position skips the separator characters at 12, 25 and 38.
					if (position == 12 || position == 25 || position == 38)
					{
						position++;
					}
					serialBytes[index] = byte.Parse(serial.Substring(position, 2), NumberStyles.HexNumber);
					index++;
				}
				// serial is overwritten here even if validation fails later.
				serial = hashInvoker.Invoke(ref serialBytes);
				// The low nibble of byte 19 picks where the stored checksum sits (0 to 15). The
				// last two bytes move into that slot, so the checksum covers the first 22 bytes
				// without the checksum itself.
				byte swapIndex = (byte)(serialBytes[19] & 15);
				byte low = serialBytes[swapIndex];
				byte high = serialBytes[swapIndex + 1];
				serialBytes[swapIndex] = serialBytes[serialBytes.Length - 2];
				serialBytes[swapIndex + 1] = serialBytes[serialBytes.Length - 1];
				ushort storedChecksum = (ushort)(low | high << 8);
				ushort checksum = AlertHelper.ComputeSerialChecksum(ref serialBytes, serialBytes.Length - 2);
				if (storedChecksum == checksum)
				{
					// Bytes 20 and 21, XORed with a word picked by byte 3's low nibble, give a top
					// bit as the company flag and 15 bits as the count. For example, 0x8005 means
					// the flag is set and the count is 5.
					ushort value = (ushort)(serialBytes[serialBytes.Length - 4] | serialBytes[serialBytes.Length - 3] << 8);
					byte maskIndex = (byte)(serialBytes[3] & 15);
					ushort mask = (ushort)(serialBytes[maskIndex] | serialBytes[maskIndex + 1] << 8);
					value ^= mask;
					ushort companyFlag = (ushort)(value & 32768);
					serialCount = (ushort)(value & 32767);
					// The flag must be set exactly when the company name is non-empty.
					if (serialCount <= MaxSerialCount && (companyFlag == 0) == (company.Length == 0))
					{
						// Undoes the swap so serialBytes returns in parsed order.
						serialBytes[serialBytes.Length - 2] = serialBytes[swapIndex];
						serialBytes[serialBytes.Length - 1] = serialBytes[swapIndex + 1];
						serialBytes[swapIndex] = low;
						serialBytes[swapIndex + 1] = high;
						byte keyIndex = (byte)(serialBytes[4] & 15);
						nextKey[0] = serialBytes[keyIndex];
						nextKey[1] = (byte)(1 ^ nextKey[0]);
						licenseValid = true;
						result = true;
					}
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Hashes the bytes with SHA-1, then shrinks each hash byte to one digit by halving odd
		/// values and dividing even ones by three until it is 9 or less. For example, 200 becomes
		/// 66, then 22, then 7. A dash follows bytes 0, 5, 10 and 15.
		/// </summary>
		private static string HashSerial(ref byte[] serialByte)
		{
			HashAlgorithm hashAlgorithm = new SHA1Managed();
			byte[] hash = hashAlgorithm.ComputeHash(serialByte);
			string result = null;
			for (int i = 0; i < hash.Length; i++)
			{
				while (hash[i] > 9)
				{
					if (hash[i] % 2 != 0)
					{
						hash[i] = (byte)(hash[i] / 2);
					}
					else
					{
						hash[i] = (byte)(hash[i] / 3);
					}
				}
				result += hash[i].ToString();
				if (i % 5 == 0)
				{
					result += "-";
				}
			}
			return result;
		}

		/// <summary>
		/// Writes the layout LoadLicense expects, plus a trailing header. FileMode.Create replaces
		/// any existing file. Returns false on any exception.
		/// </summary>
		public static bool SaveLicense(string name, string company, string serial)
		{
			bool saved;
			try
			{
				using (FileStream fileStream = new FileStream(MainForm.AppDirectory + string.Intern(Literals.StringUnpacker.Unpack("", 202973837)), FileMode.Create, FileAccess.Write, FileShare.None))
				{
					using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
					{
						byte[] first = Guid.NewGuid().ToByteArray();
						byte[] second = Guid.NewGuid().ToByteArray();
						byte[] random = new byte[32];
						for (int i = 0; i < 16; i++)
						{
							random[i] = second[i];
							random[16 + i] = first[i];
						}
						byte[] key = new byte[24];
						for (int i = 0; i < 24; i++)
						{
							// The key is bytes 2 to 25 of two fresh GUIDs joined with the second
							// GUID first. It is stored in the file so LoadLicense can decrypt with
							// it.
							key[i] = random[i + 2];
						}

						byte[] header = CreateHeader();
						binaryWriter.Write(header);
						binaryWriter.Write(key.Length ^ ((header[7] ^ header[2]) | (header[1] ^ header[8]) << 8 | (header[6] ^ header[4]) << 16 | (header[5] ^ header[0]) << 24));
						binaryWriter.Write(key);

						header = CreateHeader();
						binaryWriter.Write(header);
						byte[] data = EncryptBytes(Encoding.Unicode.GetBytes(name), key);
						binaryWriter.Write(data.Length ^ ((header[3] ^ header[0]) | (header[2] ^ header[1]) << 8 | (header[4] ^ header[8]) << 16 | (header[5] ^ header[0]) << 24));
						binaryWriter.Write(data);

						header = CreateHeader();
						binaryWriter.Write(header);
						data = EncryptBytes(Encoding.Unicode.GetBytes(company), key);
						binaryWriter.Write(data.Length ^ ((header[8] ^ header[2]) | (header[3] ^ header[5]) << 8 | (header[5] ^ header[7]) << 16 | (header[2] ^ header[3]) << 24));
						binaryWriter.Write(data);

						header = CreateHeader();
						binaryWriter.Write(header);
						data = EncryptBytes(Encoding.Unicode.GetBytes(serial), key);
						binaryWriter.Write(data.Length ^ ((header[7] ^ header[0]) | (header[6] ^ header[1]) << 8 | (header[5] ^ header[3]) << 16 | (header[4] ^ header[7]) << 24));
						binaryWriter.Write(data);

						header = CreateHeader();
						binaryWriter.Write(header);
						binaryWriter.Close();
					}
					fileStream.Close();
				}
				saved = true;
			}
			catch
			{
				saved = false;
			}
			return saved;
		}

		/// <summary>
		/// The length is 9 plus the low three bits of GUID byte 11, so it falls between 9 and 16.
		/// header[6] encodes that length against header[3].
		/// </summary>
		private static byte[] CreateHeader()
		{
			Guid guid = Guid.NewGuid();
			byte[] source = guid.ToByteArray();
			int length = 9 + (source[11] & 7);
			byte[] header = new byte[length];
			for (int i = 0; i < length; i++)
			{
				header[i] = source[i];
			}
			header[6] = (byte)(length ^ header[3]);
			return header;
		}

		/// <summary>
		/// Builds an 8-byte IV from ivTable. Index b is a nibble (0 to 15) inside the 16-entry
		/// table. EncryptBytes and DecryptString share this IV, so saved files decrypt on load.
		/// </summary>
		private static byte[] BuildFileIv()
		{
			byte[] array = new byte[8];
			for (int num = 0; num < 8; num++)
			{
				byte b = (byte)(ivTable[num * 2] & 15u);
				array[num] = (byte)(ivTable[num] ^ ivTable[b] >> num * 4);
				b = (byte)(ivTable[num + 3] >> 4 & 15u);
				array[num] = (byte)(array[num] ^ ivTable[b] >> num * 4);
			}
			return array;
		}

		private static byte[] EncryptBytes(byte[] data, byte[] key)
		{
			SymmetricAlgorithm symmetricAlgorithm = new TripleDESCryptoServiceProvider();
			symmetricAlgorithm.KeySize = 192;
			symmetricAlgorithm.Key = key;
			symmetricAlgorithm.IV = saltInvoker.Invoke();
			ICryptoTransform ct = symmetricAlgorithm.CreateEncryptor();
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, ct, CryptoStreamMode.Write);
			cryptoStream.Write(data, 0, data.Length);
			cryptoStream.FlushFinalBlock();
			return memoryStream.ToArray();
		}

		/// <summary>
		/// Returns null when decryption or decoding fails. A null serial then throws on .Length in
		/// LoadLicense and is caught there.
		/// </summary>
		private static string DecryptString(byte[] data, byte[] key)
		{
			SymmetricAlgorithm symmetricAlgorithm = new TripleDESCryptoServiceProvider();
			symmetricAlgorithm.KeySize = 192;
			symmetricAlgorithm.Key = key;
			symmetricAlgorithm.IV = saltInvoker.Invoke();
			ICryptoTransform ct = symmetricAlgorithm.CreateDecryptor();
			string result;
			try
			{
				MemoryStream stream = new MemoryStream(data, 0, data.Length);
				CryptoStream stream2 = new CryptoStream(stream, ct, CryptoStreamMode.Read);
				result = new StreamReader(stream2, Encoding.Unicode).ReadToEnd();
			}
			catch
			{
				result = null;
			}
			return result;
		}

		private static IntPtr nativeBuffer = IntPtr.Zero;

		/// <summary>
		/// Holds zeros until BuildNativeBuffer writes the hash plus the four serial-info bytes.
		/// </summary>
		public static byte[] LicenseSignature = new byte[24];

		/// <summary>
		/// 87 ^ 151 = 192, used both as the key size in bits and, shifted right by keyStep, as the
		/// byte count.
		/// </summary>
		private static int keySizeLow = 87;

		private static int keySizeHigh = 151;

		private static int keyStep = 3;

		private static byte[] mixedIv = new byte[8];

		/// <summary>
		/// Each private delegate wraps the one before it, so calls reach the static method through
		/// one or two extra hops.
		/// </summary>
		private static LicenseManager.OutputBufferHandler ivBufferHandler = new LicenseManager.OutputBufferHandler(LicenseManager.GetMixedIv);

		private static LicenseManager.BytesProvider ivProvider = new LicenseManager.BytesProvider(LicenseManager.ivBufferHandler.Invoke);

		// Placeholder key material.
		private static uint[] keyTable = new uint[32];

		private static LicenseManager.MixByteHandler mixByteHandler = new LicenseManager.MixByteHandler(LicenseManager.MixByte);

		private static LicenseManager.MixByteInvoker mixByteInvoker = new LicenseManager.MixByteInvoker(LicenseManager.mixByteHandler.Invoke);

		private static LicenseManager.TableHandler keyTableHandler = new LicenseManager.TableHandler(LicenseManager.BuildKey);

		private static LicenseManager.KeyProvider keyProvider = new LicenseManager.KeyProvider(LicenseManager.keyTableHandler.Invoke);

		private static LicenseManager.EncryptHandler encryptHandler = new LicenseManager.EncryptHandler(LicenseManager.EncryptString);

		private static LicenseManager.EncryptInvoker encryptInvoker = new LicenseManager.EncryptInvoker(LicenseManager.encryptHandler.Invoke);

		private static LicenseManager.EncryptStringHandler encryptStringHandler = new LicenseManager.EncryptStringHandler(LicenseManager.encryptInvoker.Invoke);

		private static IntPtr dataPointer = IntPtr.Zero;

		private static int dataLength = 0;

		private static ushort storedSerialCount = 0;

		private static ushort storedCompanyFlag = 0;

		/// <summary>
		/// The public callbacks expose buffer info, serial numbers, the checksum, deletion and the
		/// key pair to callers outside this class.
		/// </summary>
		public static LicenseManager.BufferInfoHandler BufferInfoCallback = new LicenseManager.BufferInfoHandler(LicenseManager.GetBufferInfo);

		public static LicenseManager.SerialNumbersHandler SerialNumbersCallback = new LicenseManager.SerialNumbersHandler(LicenseManager.GetSerialNumbers);

		public static LicenseManager.ChecksumHandler ChecksumCallback = new LicenseManager.ChecksumHandler(LicenseManager.ComputeChecksum);

		public static bool LicenseFromFile = false;

		/// <summary>
		/// Set only by a successful ValidateSerial. The constructor checks it.
		/// </summary>
		private static bool licenseValid = false;

		public static LicenseManager.DeleteHandler DeleteLicenseCallback = new LicenseManager.DeleteHandler(LicenseManager.DeleteLicenseFile);

		/// <summary>
		/// Points to the same method as DeleteLicenseCallback.
		/// </summary>
		public static LicenseManager.DeleteHandler DeleteBackupCallback = new LicenseManager.DeleteHandler(LicenseManager.DeleteLicenseFile);

		public static LicenseManager.NextKeyHandler NextKeyCallback = new LicenseManager.NextKeyHandler(LicenseManager.GetNextKey);

		/// <summary>
		/// Filled in ValidateSerial and read by GetNextKey.
		/// </summary>
		private static byte[] nextKey = new byte[2];

		private static LicenseManager.HashHandler hashHandler = new LicenseManager.HashHandler(LicenseManager.HashSerial);

		private static LicenseManager.HashInvoker hashInvoker = new LicenseManager.HashInvoker(LicenseManager.hashHandler.Invoke);

		private static LicenseManager.SaltHandler saltHandler = new LicenseManager.SaltHandler(LicenseManager.BuildFileIv);

		private static LicenseManager.SaltInvoker saltInvoker = new LicenseManager.SaltInvoker(LicenseManager.saltHandler.Invoke);

		// Placeholder salt material.
		private static uint[] ivTable = new uint[16];

		private delegate byte[] OutputBufferHandler();

		private delegate byte MixByteHandler(int index, byte bValue, byte bValue2);

		private delegate byte MixByteInvoker(int index, byte bValue, byte bValue2);

		private delegate byte[] TableHandler();

		private delegate byte[] BytesProvider();

		private delegate byte[] KeyProvider();

		private delegate byte[] EncryptHandler(string str_value);

		private delegate byte[] EncryptInvoker(string str_value);

		private delegate byte[] EncryptStringHandler(string str_value);

		public delegate void BufferInfoHandler(ref IntPtr r_pBuffer, ref int r_pBuffer_Length);

		public delegate void SerialNumbersHandler(ref ushort r_numberSerials, ref ushort r_company);

		public delegate byte[] ChecksumHandler();

		public delegate void DeleteHandler();

		public delegate byte NextKeyHandler(ref byte xor_data);

		private delegate string HashHandler(ref byte[] serialByte);

		private delegate string HashInvoker(ref byte[] serialByte);

		private delegate byte[] SaltHandler();

		private delegate byte[] SaltInvoker();
	}
}
