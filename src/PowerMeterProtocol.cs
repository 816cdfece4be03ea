/*
 * Builds and parses serial frames laid out as SOP, ID, length, a two-byte big-endian command, an
 * optional payload, a checksum and EOP. Protocol_wr puts the payload into the shared txdata
 * buffer, lets Cmd_Action add the header and trailer, then copies the frame to the caller and
 * resets Snd_Len. DataReceived feeds each received byte to Protcol_Parser_P, a state machine whose
 * state (pp, CheckSum, DataIndex, pdata) lasts between calls, so a frame may be split across
 * reads.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;

namespace TORRANIA
{
    class PowerMeterProtocol
    {
        /// <summary>
        /// Device address used by the two-argument Protocol_wr; the other overload takes its
        /// address as a parameter.
        /// </summary>
        public static byte ID = 1;
        /// <summary>
        /// 设置
        /// </summary>
        public const UInt16 GetModuleInfomation = 0x1AA;
        public const UInt16 GetSetInformation = 0x1210;
        public const UInt16 GetLaserState = 0x1212;
        public const UInt16 SetNumber = 0x1214;
        public const UInt16 SetPower = 0x1216;
        public const UInt16 LaserOnOff = 0x1218;
        public const UInt16 SetMode = 0x121A;
        public const UInt16 SetMaxNumber = 0x12F0;
        public const UInt16 SetStartRate = 0x12F2;
        public const UInt16 SetChannelSpacing = 0x12F4;
        public const UInt16 SetConversionSpeed = 0x12F6;
        public const UInt16 SetMinPower = 0x12F8;
        public const UInt16 SetMaxPower = 0x12FA;

        /// <summary>
        /// States in the order frame bytes arrive; T_SUCCESS is only transient and is turned back
        /// into T_Check_SOP before the parser returns.
        /// </summary>
        private enum Protcol_Parser
        {
            T_Check_SOP = 0,
            T_Check_ID,
            T_Check_Length,
            T_Check_Cmd,
            T_Check_Data,
            T_Check_CheckSum,
            T_Check_EOP,
            T_SUCCESS
        }

        const int MAX_SENDBUFF = 255;

        volatile byte[] Cmd;

        const byte SOP = 0x3c;
        const byte EOP = 0x3E;
        const byte MAXSIZE = 255;
        /// <summary>
        /// Bytes counted by the length field before the payload (SOP, ID, length, two command
        /// bytes); the length value minus 5 is the payload size.
        /// </summary>
        const byte MINSIZE = 5;

        volatile byte DataIndex;

        volatile byte cmdIndex;

        /// <summary>
        /// Running byte sum of the frame so far, wrapping modulo 256.
        /// </summary>
        volatile byte CheckSum;

        volatile byte Snd_Len = 0;
        volatile byte[] txdata = new byte[MAX_SENDBUFF];
        volatile byte[] pdata = new byte[MAX_SENDBUFF];

        volatile byte P_DataLen = 0;

        volatile byte[] P_Cmd = new byte[2];

        Protcol_Parser pp = Protcol_Parser.T_Check_SOP;

        /// <summary>
        /// Returns the two's complement of the byte sum, so the frame bytes plus this value total 0
        /// modulo 256. For example, 3C 01 05 12 10 sums to 0x64, giving 0x9C, and the frame is 3C
        /// 01 05 12 10 9C 3E.
        /// </summary>
        byte Calculation_Sum_Check(byte[] data, int num)
        {
            byte sum = 0;
            for (int i = 0; i < num; i++)
            {
                sum += data[i];
            }
            sum = (byte)(~sum + 1);
            return sum;
        }

        Protcol_Parser Check_SOP(byte input)
        {
            if (input == SOP)
            {
                // Overwrites the sum already added in Protcol_Parser_P, so summing restarts at
                // this frame's SOP.
                CheckSum = input;
                P_DataLen = 0;
                DataIndex = 0;
                cmdIndex = 0;
                return Protcol_Parser.T_Check_ID;
            }
            else
                return Protcol_Parser.T_Check_SOP;
        }

        Protcol_Parser Check_ID(byte input, int id)
        {
            if (input == id)
            {
                return Protcol_Parser.T_Check_Length;
            }
            else
                return Protcol_Parser.T_Check_SOP;
        }

        Protcol_Parser Check_Length(byte input)
        {
            if ((input >= MINSIZE))
            {
                // The largest length, 255, gives 250 payload bytes, which fits in pdata.
                P_DataLen = (byte)(input - MINSIZE);
                return Protcol_Parser.T_Check_Cmd;
            }
            else
                return Protcol_Parser.T_Check_SOP;
        }

        Protcol_Parser Check_Cmd(byte input)
        {
            // The command arrives high byte first and is rebuilt that way when the frame
            // completes.
            P_Cmd[cmdIndex++] = input;
            if (cmdIndex < 2)
            {
                return Protcol_Parser.T_Check_Cmd;
            }
            else if (P_DataLen > 0)
            {
                return Protcol_Parser.T_Check_Data;
            }
            else if (P_DataLen == 0)
            {
                return Protcol_Parser.T_Check_CheckSum;
            }

            else
                return Protcol_Parser.T_Check_SOP;
        }

        Protcol_Parser Check_Data(byte input)
        {
            pdata[DataIndex++] = input;
            if (DataIndex < P_DataLen)
            {
                return Protcol_Parser.T_Check_Data;
            }
            else
                return Protcol_Parser.T_Check_CheckSum;
        }

        Protcol_Parser Check_CheckSum()
        {
            // The checksum byte was already added before this call, so a valid frame sums to
            // exactly zero here.
            return ((CheckSum == 0) ? Protcol_Parser.T_Check_EOP : Protcol_Parser.T_Check_SOP);
        }

        Protcol_Parser Check_EOP(byte input)
        {
            return (input == EOP ? Protcol_Parser.T_SUCCESS : Protcol_Parser.T_Check_SOP);
        }
        /// <summary>
        /// Returns the command code on the EOP byte of a valid frame and 0 on every other byte, so
        /// callers treat 0 as "no frame yet".
        /// </summary>
        public int Protcol_Parser_P(byte input, byte id)
        {
            // Added before the switch so that every byte, including the checksum byte itself, is
            // counted.
            CheckSum += input;
            switch (pp)
            {
                case Protcol_Parser.T_Check_SOP:
                    pp = Check_SOP(input);
                    break;
                case Protcol_Parser.T_Check_ID:
                    pp = Check_ID(input, id);
                    break;
                case Protcol_Parser.T_Check_Length:
                    pp = Check_Length(input);
                    break;
                case Protcol_Parser.T_Check_Cmd:
                    pp = Check_Cmd(input);

                    break;
                case Protcol_Parser.T_Check_Data:
                    pp = Check_Data(input);
                    break;
                case Protcol_Parser.T_Check_CheckSum:
                    pp = Check_CheckSum();
                    break;
                case Protcol_Parser.T_Check_EOP:
                    pp = Check_EOP(input);
                    if (pp == Protcol_Parser.T_SUCCESS)
                    {
                        // DataIndex is kept, so after this return the caller can read it as the
                        // payload length.
                        pp = Protcol_Parser.T_Check_SOP;
                        return (P_Cmd[0] << 8) + P_Cmd[1];
                    }
                    break;
                default:
                    pp = Protcol_Parser.T_Check_SOP;
                    break;
            }

            return 0;
        }
        /// <summary>
        /// Expects the payload to be at txdata[5..] already and Snd_Len to hold its size.
        /// Afterwards Snd_Len holds the whole frame length: a 2-byte payload gives a length byte of
        /// 7, the checksum at index 7 and EOP at index 8, so 9 bytes in all.
        /// </summary>
        public void Cmd_Action(byte[] cmd, byte id)
        {

            txdata[0] = SOP;
            txdata[1] = id;

            Array.Copy(cmd, 0, txdata, 3, 2);
            Snd_Len += MINSIZE;
            txdata[2] = (Snd_Len);
            txdata[Snd_Len] = Calculation_Sum_Check(txdata, Snd_Len);
            Snd_Len++;
            txdata[Snd_Len++] = EOP;
        }

        public int Protocol_wr(byte[] tx, UInt16 cmd)
        {
            Cmd = BitConverter.GetBytes(cmd);//uint16转字节数组
            // BitConverter uses machine byte order; reversing it yields big-endian on a
            // little-endian host.
            Array.Reverse(Cmd);

            Cmd_Action(Cmd, ID);

            // tx must hold at least 7 bytes here, or 7 plus cnt in the payload overload.
            int snd_len = Snd_Len;
            for (int i = 0; i < snd_len; i++)
            {
                tx[i] = txdata[i];
            }
            // Reset because Cmd_Action adds to Snd_Len; the two-argument overload depends on it
            // being 0 on entry.
            Snd_Len = 0;
            return snd_len;
        }
        public int Protocol_wr(byte[] tx, UInt16 cmd, byte[] data, int cnt, byte id)
        {
            Cmd = BitConverter.GetBytes(cmd);//uint16转字节数组
            Array.Reverse(Cmd);
            Snd_Len = 0;
            // The payload goes after the header, and Snd_Len ends up equal to cnt for Cmd_Action.
            for (int j = 0; j < cnt; j++)
                txdata[5 + Snd_Len++] = data[j];

            Cmd_Action(Cmd, id);

            int snd_len = Snd_Len;
            for (int i = 0; i < snd_len; i++)
            {
                tx[i] = txdata[i];
            }
            Snd_Len = 0;
            return snd_len;
        }

        public void DataReceived(SerialPort sp, SerialPortHelper.PortData p, byte id)
        {
            try
            {
                // Waits briefly so that more of the frame has arrived before reading.
                Thread.Sleep(10);

                int size = sp.BytesToRead;
                size = sp.Read(p.RxBytes, 0, size);
                for (int i = 0; i < size; i++)
                {
                    int rx = Protcol_Parser_P(p.RxBytes[i], id);
                    if (rx != 0)
                    {
                        p.GCmd = rx;
                        // Copies the payload of the frame that has just completed.
                        for (int j = 0; j < DataIndex; j++)
                        {
                            p.Info[j] = pdata[j];
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                // SerialPort.Read throws this exception when the port is not open.
                MessageBox.Show(e.Message);
            }
        }

    }
}
