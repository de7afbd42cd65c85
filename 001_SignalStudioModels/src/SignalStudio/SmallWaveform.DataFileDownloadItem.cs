/*
 * Streams a bit file to a signal generator as one or more :MEM:DATA:BIT blocks and accepts three
 * input formats. DoDownload first sizes the per-chunk buffer and works out the bit count from the
 * format. It then loops over the stream, reading each chunk, turning text digits into packed bytes
 * where needed, sending the chunk through SendBlock and reporting progress to the downloader. Only
 * the first chunk carries the command prefix with the name and bit count. PXB models return before
 * anything is sent.
 */
using System;
using System.IO;
namespace SignalStudio
{
	public class BitFileDownloadItem : DownloadItem
	{
		long FileLengthInBits;
		BitFileFormat FileFormat;

		/// <summary>
		/// This field is static, so all instances share it; DoDownload resets it to zero at each
		/// start.
		/// </summary>
		[NonSerialized]
		private static double lastReportPercentage;

		public BitFileDownloadItem(BitFileFormat type, string pcFileName, long fileLengthInBits)
		{
			FileFormat = type;
			PCFileName = pcFileName;
			InstrumentFileNameOnly = false;
			FileLengthInBits = fileLengthInBits;
		}

		public override void Initialize()
		{
			InstrumentFileNameOnly = false;
			if (File.Exists(PCFileName))
			{
				FileInfo fileInfo = new FileInfo(PCFileName);
				LastWriteTime = fileInfo.LastWriteTime;
				InstrumentFileName = Path.GetFileName(PCFileName);
			}
		}

		protected override void DoDownload(SignalGenerator sg, Stream stream, string instrumentFileName, FileDownloader downloader)
		{
			lastReportPercentage = 0.0;
			if (ModelNumberInfo.IsPxb(sg.HardwareResource.ModelNumber))
			{
				return;
			}
			// Caps each chunk sent to the instrument at 2097152 bytes.
			int maxBitsSize = 2097152;
			long bitsSize = 0;
			byte[] bitsContents = null;

			if(FileFormat == BitFileFormat.TxtBit)
			{
				FileLengthInBits = stream.Length;
				// There is one character per bit: 20 characters give (20+7)>>3 = 3 packed bytes,
				// and bitsContents holds 24 digit slots.
				bitsSize = (stream.Length+7)>>3 < maxBitsSize ? (stream.Length+7)>>3 : maxBitsSize;
				bitsContents =  new byte[bitsSize<<3];
			}
			if (FileFormat == BitFileFormat.RawBit)
			{
				bitsSize = stream.Length < maxBitsSize ? stream.Length : maxBitsSize;
			}
			if(FileFormat == BitFileFormat.InstrumentBit)
			{
				if (stream.Length < 10)
				{
					var e = new ApplicationException(".BIT file length invalid.");
					throw e;
				}
				byte[] header = new byte[10];
                stream.Read(header, 0, header.Length);
				if (header[0] != 'X')
				{
					var e = new ApplicationException(".BIT file content invalid.");
					throw e;
				}
				// Bytes 2 to 9 of the header hold the bit count, most significant byte first; byte
				// 1 is not checked.
				FileLengthInBits = 0;
				for(int i = 2;i<10;++i)
				{
					FileLengthInBits = (FileLengthInBits<<8) +header[i];
				}
				// Rounds the bit count up to whole bytes: 13 bits need 2 bytes, so with the
				// 10-byte header the stream must be exactly 12 bytes long.
				long length = FileLengthInBits>>3;
                if((FileLengthInBits&7)!=0)
                {
                    length++;
                }
				bitsSize = length;
				length +=10;
				if(length != stream.Length)
				{
					var e = new ApplicationException(".BIT file length invalid.");
					throw e;
				}
				// Drops the .BIT extension from the name used on the instrument.
				if(instrumentFileName.EndsWith(".BIT",StringComparison.OrdinalIgnoreCase))
				{
					instrumentFileName = instrumentFileName.Substring(0,instrumentFileName.Length-4);
				}
			}
			string instrumentCommandPrefix = ":MEM:DATA:BIT " + '\'' + instrumentFileName + '\'' + "," + FileLengthInBits.ToString(null, null) + ",";
			byte[] bits = new byte[bitsSize];
			bool needHeader = true;
			do
			{
				string cmdPrefix = needHeader ? instrumentCommandPrefix : "";
				long left = stream.Length - stream.Position;
				if(FileFormat == BitFileFormat.RawBit || FileFormat == BitFileFormat.InstrumentBit)
				{
					// The final chunk gets a buffer sized to the bytes left.
					byte[] data = bits.Length<=left? bits : new byte[left];
					stream.Read(data,0,data.Length);
					sg.SendBlock(cmdPrefix,data, 81920);
				}
				if(FileFormat == BitFileFormat.TxtBit)
				{
					byte[] temp = bitsContents.Length <= left ? bitsContents : new byte[left];
					byte[] data = bits.Length <= (left+7)>>3 ? bits : new byte[(left+7)>>3];
					if (bitsContents != null)
					{
						stream.Read(temp, 0, temp.Length);
						for (int i = 0; i < temp.Length; ++i)
						{
							bitsContents[i] = (byte)(temp[i] - (byte)'0');
						}

						// Clears the slots left over from the previous chunk so stale digits are
						// not packed into a short last chunk.
						for (int i = temp.Length; i < bitsContents.Length; ++i)
						{
							bitsContents[i] = 0;
						}
						Function.BitsToBytes(bitsContents,data);

						sg.SendBlock(cmdPrefix, data, 81920);
					}
				}
				// Report progress
				if (downloader != null)
				{
					double percentage = 1.0 * stream.Position / stream.Length;
					// Limit the report percentage change rate. We only notify when percentage changes by more than 1%.
					if (percentage - lastReportPercentage > 0.01)
					{
						lastReportPercentage = percentage;
						var args = new DownloadProgressReportEventArgs(percentage);
						// A false return cancels the download: the flag is set and the method
						// stops before the rest of the stream is sent.
						if (!downloader.OnDownloadProgressReport(this, args))
						{
							downloader.CurrentDownloadCanceled = true;
							return;
						}
					}
				}
				needHeader = false;
			}
			while (stream.Position < stream.Length);
		}
	}
}
