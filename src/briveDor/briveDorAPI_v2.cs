/*
 * Implements the device's line-based ASCII protocol in both directions. Outgoing requests are "$"
 * + GET or SET + "," + payload + "\n", except firmware blocks, which use their own bytes, and
 * firmware updates, which use their own string with no framing added. Incoming bytes may arrive in
 * arbitrary chunks, so ParseReceivedData keeps partial data in two buffers that persist between
 * calls and completes a split message on a later call. Each complete "$...\n" frame goes to
 * ParseMessage, which chooses a FromString parser from the name before the first comma. Because of
 * the carried-over buffers, one instance should serve one byte stream.
 */
using System;
using System.Collections.Generic;
using System.Text;

using briveDor.Parameters;

namespace briveDor
{
    public class briveDorAPI_v2 : IiDriveAPI
    {
        /// <summary>
        /// A frame is dropped once it exceeds 256 characters, counting the leading '$' and the
        /// trailing '\n'.
        /// </summary>
        private const int MAX_MSG_SIZE = 256;

        /// <summary>
        /// inputBuffer holds received characters not yet examined. cmdBuffer holds the frame being
        /// assembled, starting with its '$'.
        /// </summary>
        List<char> inputBuffer;
        List<char> cmdBuffer;

        public briveDorAPI_v2()
        {
            inputBuffer = new List<char>();
            cmdBuffer = new List<char>();
        }

        #region IiDriveAPI Methods

        public byte[] CreateGetParamSetCmd(ParamSetName paramSetName)
        {
            // Enum values concatenate by name, so a NAME request becomes "$GET,NAME\n".
            string paramSetCommand = String.Concat("$", GetSetCommand.GET, ",", paramSetName, "\n");
            return Encoding.ASCII.GetBytes(paramSetCommand);
        }

        public byte[] CreateGetPortConfigurationParamSetCmd(Channel ch)
        {
            // Example: channel 0 becomes "$GET,PORTCONF,1\n".
            string paramSetCommand = String.Concat("$", GetSetCommand.GET, ",", ParamSetName.PORTCONF, ",", (int)ch + 1, "\n");
            return Encoding.ASCII.GetBytes(paramSetCommand);
        }

        public byte[] CreateSetParamSetCmd(ParamSet paramSet)
        {
            if (paramSet is FirmwareBlockParamSet)
            {
                return (paramSet as FirmwareBlockParamSet).ToBytes();
            }
            else if (paramSet is FirmwareUpdateParamSet)
            {
                string fullString = (paramSet as FirmwareUpdateParamSet).ToString();
                return Encoding.ASCII.GetBytes(fullString);
            }
            else
            {
                // The param set's ToString must supply the name and fields that follow "SET,".
                string fullString = "$" + GetSetCommand.SET + "," + paramSet.ToString() + "\n";
                return Encoding.ASCII.GetBytes(fullString);
            }
        }

        public List<ParamSet> ParseReceivedData(byte[] data)
        {
            List<ParamSet> parsedParams = null;
            List<string> parsedStrings = null;

            foreach (byte b in data)
            {
                // Each byte is cast straight to a char with no text decoding, so byte values 0–255
                // map one-to-one.
                char c = (char)b;
                inputBuffer.Add(c);
            }

            while (inputBuffer.Count > 0)
            {
                // Outside a frame, everything before the next '$' is noise. Without a '$', the
                // whole buffer is dropped and the loop ends.
                if (cmdBuffer.Count == 0)
                {
                    int idx = inputBuffer.IndexOf('$');
                    if (idx == -1)
                    {
                        // since we don't find a $ in the string, discard the entire buffer
                        inputBuffer.Clear();
                        break;
                    }
                    else
                    {
                        // clear any excess data in front of a $
                        inputBuffer.RemoveRange(0, idx + 1);
                        cmdBuffer.Add('$');
                    }
                }
                else if (inputBuffer[0] == '$')
                {
                    // discovered beginning of message without the end tag. clear buffer.
                    cmdBuffer.Clear();
                }
                else
                {
                    char c = inputBuffer[0];
                    inputBuffer.RemoveAt(0);
                    cmdBuffer.Add(c);

                    // After an overflow cmdBuffer is empty, so the rest of the oversized frame is
                    // skipped by the '$' search. Example: the input "xx$MODE,1\n$BE" drops "xx",
                    // emits "$MODE,1\n" and keeps "$BE" in cmdBuffer for the next call.
                    if (cmdBuffer.Count > MAX_MSG_SIZE)
                    {
                        cmdBuffer.Clear();
                    }
                    else if (c == '\n')
                    {
                        if (parsedStrings == null)
                            parsedStrings = new List<string>();
                        parsedStrings.Add(new String(cmdBuffer.ToArray()));
                        cmdBuffer.Clear();
                    }
                }
            }

            // A frame that fails to parse is skipped silently; this includes an unknown name, a
            // FromString failure and the send-only names. A NotImplementedException propagates,
            // and the frames parsed so far in this call are then not returned.
            if (parsedStrings != null)
            {
                foreach (string s in parsedStrings)
                {
                    try
                    {
                        ParamSet paramSet = ParseMessage(s);
                        if (parsedParams == null)
                            parsedParams = new List<ParamSet>();
                        parsedParams.Add(paramSet);
                    }
                    catch (NotImplementedException e)
                    {
                        throw e;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Null, not an empty list, when no frame was parsed.
            return parsedParams;
        }

        #endregion

        /// <summary>
        /// Strips the first and last characters, which are the '$' and '\n', and hands the rest,
        /// name included, to FromString. Enum.Parse matches case-sensitively and throws on an
        /// unknown name; ParseReceivedData catches that. DOUBLETAP and MULTITAP share one parser.
        /// </summary>
        private ParamSet ParseMessage(string s)
        {
            // remove $ and \n
            s = s.Substring(1, s.Length - 2);

            if (s.Contains(","))
            {
                string name = s.Substring(0, s.IndexOf(","));
                ParamSetName paramType = (ParamSetName)Enum.Parse(typeof(ParamSetName), name);

                switch (paramType)
                {
                    case ParamSetName.MODE:
                        return ModeParamSet.FromString(s);
                    case ParamSetName.TRSERIAL:
                        return TRSerialParamSet.FromString(s);
                    case ParamSetName.STSERIAL:
                        return STSerialParamSet.FromString(s);
                    case ParamSetName.PORTCONF:
                        return PortConfigurationParamSet.FromString(s);
                    case ParamSetName.DOUBLETAP:
                        return MultiTapParamSet.FromString(s);
                    case ParamSetName.MULTITAP:
                        return MultiTapParamSet.FromString(s);
                    case ParamSetName.ASSIGNMENT:
                        return ChannelAssignmentParamSet.FromString(s);
                    case ParamSetName.SIPNPUFF:
                        return SipNPuffParamSet.FromString(s);
                    case ParamSetName.MASSIGNMENT:
                        return MouseAssignmentParamSet.FromString(s);
                    case ParamSetName.LINKEDLR:
                        return LinkedLRParamSet.FromString(s);
                    case ParamSetName.DAC:
                        return DACParamSet.FromString(s);
                    case ParamSetName.FWVER:
                        return FirmwareVersionParamSet.FromString(s);
                    case ParamSetName.HWVER:
                        return HardwareVersionParamSet.FromString(s);
                    case ParamSetName.MINUTES:
                        return MinutesParamSet.FromString(s);
                    case ParamSetName.NAME:
                        return NameParamSet.FromString(s);
                    case ParamSetName.VOLTAGE:
                        return SystemVoltageParamSet.FromString(s);
                    case ParamSetName.BEEP:
                        return BeepParamSet.FromString(s);
                    case ParamSetName.RAW:
                        return SensorVoltagesParamSet.FromString(s);
                    case ParamSetName.MAPPED:
                        return MappedParamSet.FromString(s);
                    case ParamSetName.OUTPUT:
                        return ProtocolParamSet.FromString(s);
                    case ParamSetName.SPEED:
                        return MaxSpeedParamSet.FromString(s);
                    case ParamSetName.TETHER:
                        return TetherParamSet.FromString(s);
                    case ParamSetName.FBR:
                        return FirmwareBlockRequestParamSet.FromString(s);
                    case ParamSetName.FWU:
                        throw new InvalidOperationException("Received a request for Firmware Update. This can only be sent.");
                    case ParamSetName.FWB:
                        throw new InvalidOperationException("Received a firmware image block. This can only be sent.");
                    case ParamSetName.DEFAULT:
                        throw new InvalidOperationException("Received a request for the DEFAULT paramset FROM i-Drive. This can only be sent.");
                    default:
                        throw new NotImplementedException("Unhandled paramset received: " + paramType.ToString());
                }
            }
            else
            {
                // A frame whose body has no comma at all is handled by SimpleParamSet.
                return SimpleParamSet.FromString(s);
            }
        }
    }
}
