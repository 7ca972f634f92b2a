using System;
using System.Text;

using briveDor.CRC;

namespace briveDor.Parameters
{
    /// <summary>
    /// The controller's request for one block of the firmware image: "FBR,n", n from 0.
    /// </summary>
    public class FirmwareBlockRequestParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.FBR;

        public int FirmwareBlockNum { get; }

        public FirmwareBlockRequestParamSet(int firmwareBlockNum)
        {
            FirmwareBlockNum = firmwareBlockNum;
        }

        public static FirmwareBlockRequestParamSet FromString(string s)
        {
            return new FirmwareBlockRequestParamSet(int.Parse(Fields(s)[0]));
        }

        public override string ToString()
        {
            return Join(Name, FirmwareBlockNum);
        }
    }

    /// <summary>
    /// Starts a firmware update. The image must already be padded to whole blocks of BLOCK_SIZE
    /// bytes. ToString gives the whole frame, "$SET,FWU,&lt;blocks&gt;,&lt;CRC16 of the image&gt;\n".
    /// </summary>
    public class FirmwareUpdateParamSet : ParamSet
    {
        internal const int BLOCK_SIZE = 512;

        public static ParamSetName Name { get; } = ParamSetName.FWU;

        public int NumBlocks { get; }
        public ushort ImageCRC { get; }

        public FirmwareUpdateParamSet(byte[] paddedImage)
        {
            NumBlocks = paddedImage.Length / BLOCK_SIZE;
            ImageCRC = CRC16.Compute(paddedImage, 0, paddedImage.Length);
        }

        public override string ToString()
        {
            return "$" + GetSetCommand.SET + "," + Join(Name, NumBlocks, ImageCRC) + "\n";
        }
    }

    /// <summary>
    /// One block of the padded firmware image, sent as binary by ToBytes: "$FWB", the block number
    /// (2 bytes, big-endian), the 512 data bytes, their CRC16 (2 bytes, big-endian) and '\n'.
    /// </summary>
    public class FirmwareBlockParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.FWB;

        private readonly byte[] paddedImage;

        public ushort BlockNum { get; }

        public FirmwareBlockParamSet(byte[] paddedImage, ushort blockNum)
        {
            this.paddedImage = paddedImage;
            BlockNum = blockNum;
        }

        public byte[] ToBytes()
        {
            const int blockSize = FirmwareUpdateParamSet.BLOCK_SIZE;
            byte[] header = Encoding.ASCII.GetBytes("$" + Name);
            int offset = BlockNum * blockSize;
            ushort crc = CRC16.Compute(paddedImage, offset, blockSize);

            byte[] frame = new byte[header.Length + 2 + blockSize + 2 + 1];
            header.CopyTo(frame, 0);
            int i = header.Length;
            frame[i++] = (byte)(BlockNum >> 8);
            frame[i++] = (byte)BlockNum;
            Array.Copy(paddedImage, offset, frame, i, blockSize);
            i += blockSize;
            frame[i++] = (byte)(crc >> 8);
            frame[i++] = (byte)crc;
            frame[i] = (byte)'\n';
            return frame;
        }
    }
}
