using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Solution.ServiceCore.Helpers
{
	public static class KnowledgeStoreFileHelper
	{
		private const int HistorySize = 32768;

		// The Turtle text of the one file in KnowledgeStore.<language>.cab; empty when there is none.
		public static string ReadContent(string language) {
			if(string.IsNullOrEmpty(language))
				return string.Empty;
			string path = Path.Combine(ConfigHelper.KnowledgeStoreFolder, string.Format("KnowledgeStore.{0}.cab", language));
			if(!File.Exists(path))
				return string.Empty;
			return Encoding.UTF8.GetString(ReadCabinetFolder(File.ReadAllBytes(path)));
		}

		#region Cabinet format
		// The uncompressed data of the cabinet's first folder, stored (type 0) or MSZIP (type 1).
		private static byte[] ReadCabinetFolder(byte[] cab) {
			if(Encoding.ASCII.GetString(cab, 0, 4) != "MSCF")
				throw new InvalidDataException("Not a cabinet file.");
			ushort flags = BitConverter.ToUInt16(cab, 30);
			int offset = 36, dataReserve = 0;
			if((flags & 4) != 0) {
				offset += 4 + BitConverter.ToUInt16(cab, 36);
				dataReserve = cab[39];
			}

			int dataOffset = (int)BitConverter.ToUInt32(cab, offset);
			int blockCount = BitConverter.ToUInt16(cab, offset + 4);
			int compression = BitConverter.ToUInt16(cab, offset + 6) & 0x0f;
			var output = new MemoryStream();
			for(int i = 0; i < blockCount; i++) {
				int compressedSize = BitConverter.ToUInt16(cab, dataOffset + 4);
				int start = dataOffset + 8 + dataReserve;
				if(compression == 0)
					output.Write(cab, start, compressedSize);
				else if(compression == 1)
					InflateMsZipBlock(cab, start, compressedSize, output);
				else
					throw new NotSupportedException("Cabinet compression type " + compression);
				dataOffset = start + compressedSize;
			}
			return output.ToArray();
		}

		// An MSZIP block is "CK" and a deflate stream that may refer to the last 32 KB of the blocks before it:
		// that history goes first as a stored deflate block, and is cut off again after inflating.
		private static void InflateMsZipBlock(byte[] cab, int start, int size, MemoryStream output) {
			if(cab[start] != 'C' || cab[start + 1] != 'K')
				throw new InvalidDataException("Bad MSZIP block.");
			int history = (int)Math.Min(output.Length, HistorySize);
			var input = new MemoryStream();
			input.WriteByte(0);
			input.Write(BitConverter.GetBytes((ushort)history), 0, 2);
			input.Write(BitConverter.GetBytes((ushort)~history), 0, 2);
			input.Write(output.GetBuffer(), (int)output.Length - history, history);
			input.Write(cab, start + 2, size - 2);
			input.Position = 0;
			var inflated = new MemoryStream();
			using(var deflate = new DeflateStream(input, CompressionMode.Decompress)) {
				deflate.CopyTo(inflated);
			}
			output.Write(inflated.GetBuffer(), history, (int)inflated.Length - history);
		}
		#endregion
	}
}
