/*
 * Builds an EMV issuer-response reply and frames it as a byte command.
 * ConstructARPCFromIssuerRespData first calls ConstructIssuerResponseData, which builds a tag 70
 * template. That template holds a two-byte 8A response code, the issuer authentication data
 * (wrapped in tag 91 unless it already carries TLV tags) and issuer scripts 71 and 72.
 * ConstructAcquireResponseCommand then embeds the template in a fixed layout: a length prefix, an
 * F9 container holding the KSN, DFDF55 and serial-number tags, and an FA container holding the
 * template, with optional zero padding and an optional 4-byte zeroed tail. Apart from two helper
 * objects, instances keep no state, so calls may come in any order.
 */
using System;
using NSMTEMVTLVParser;

namespace MAGNEFLEX.Core
{
    class MTAcquireResponseCodeManager
    {
        /// <summary>
        /// Used in this class only for debugMessage tracing on entry, exit and error.
        /// </summary>
        private MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();
        private MAGNEFLEXHelper m_MAGNEFLEXHelper = new MAGNEFLEXHelper();

        public MTAcquireResponseCodeManager()
        {
        }

        /// <summary>
        /// Sizes a buffer from an upper-bound estimate of the tag 70 content and writes the tags
        /// into it. It then rewrites the 70 length from the bytes actually written and returns a
        /// copy trimmed to that count. Any failure is logged and rethrown as a new Exception
        /// carrying the original message.
        /// </summary>
        public byte[] ConstructIssuerResponseData(byte issuerRespCode, byte[] issuerAuthenciationData,
            byte[] issuerScriptTag71, byte[] issuerScriptTag72)
        {
            m_MAGNEFLEXCommon.debugMessage(" + MTAcquireResponseCodeManager:ConstructIssuerResponseData");

            byte[] data = null;
            byte TAG_APPROVED = 0x30;
            byte TAG_DENIED = 0x35;
            byte TAG_CALLBANK = 0x33;

            byte[] retBuffer = null;

            // By default the 8A response code is written. The 91 wrapper is chosen only when
            // authentication data is supplied, and even an empty array gets a 91 with a zero
            // length byte.
            bool isAppend8A = true;
            bool isAppend91 = false;

            if (issuerAuthenciationData != null)
            {
                isAppend91 = true;
                if (issuerAuthenciationData.Length > 0)
                {
                    try
                    {
                        // If the authentication data parses as TLV and contains 8A, it is treated
                        // as a complete set of response tags, so neither 8A nor a 91 wrapper is
                        // added. Parse errors are swallowed, so data that is not valid TLV keeps
                        // the default flags.
                        MTEMVTLVParser parser = new MTEMVTLVParser(issuerAuthenciationData, false);
                        if (parser != null)
                        {
                            if (parser.getValueForTag("8A") != null)
                            {
                                isAppend8A = false;
                                isAppend91 = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // A separate parse that only suppresses the 91 wrapper when tag 91 is
                        // already present, while still letting the 8A code be prepended.
                        MTEMVTLVParser parser = new MTEMVTLVParser(issuerAuthenciationData, false);
                        if (parser != null)
                        {
                            if (parser.getValueForTag("91") != null)
                            {
                                isAppend91 = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            try
            {
                int index = 0;
                // The 4 bytes cover the 8A tag, its length and its two-byte value. They are
                // counted even when 8A is skipped, and auth data always counts 2 header bytes, so
                // the estimate can exceed what is written; the unused tail is dropped at the end.
                int tag70Length = 4;
                if (issuerAuthenciationData != null)
                {
                    tag70Length += 2 + issuerAuthenciationData.Length;
                }
                if (issuerScriptTag71 != null)
                {
                    // Scripts over 127 bytes are rejected, which keeps the single-byte length
                    // written for a wrapped 71 script within the short form.
                    if (issuerScriptTag71.Length > 127)
                    {
                        m_MAGNEFLEXCommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:Invalid Issuer Script1 Length");
                        throw new Exception("Invalid Issuer Script Length");
                    }
                    tag70Length += 2 + issuerScriptTag71.Length;
                }

                if (issuerScriptTag72 != null)
                {
                    if (issuerScriptTag72.Length > 127)
                    {
                        m_MAGNEFLEXCommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:Invalid Issuer Script2 Length");
                        throw new Exception("Invalid Issuer Script Length");
                    }
                    tag70Length += 2 + issuerScriptTag72.Length;
                }

                m_MAGNEFLEXCommon.debugMessage(" : MTAcquireResponseCodeManager:Build Tag70");

                // Under 0x80 a one-byte length follows tag 70. Otherwise the 82 long form is used
                // with two length bytes; for example, an estimate of 0x90 gives 70 82 00 90 and
                // content starts at offset 4.
                if (tag70Length < 0x80)
                {
                    data = new byte[2 + tag70Length];
                    data[0] = 0x70;
                    data[1] = (byte)(tag70Length);
                    index = 2;
                }
                else
                {
                    data = new byte[4 + tag70Length];
                    data[0] = 0x70;
                    data[1] = 0x82;
                    data[2] = (byte)((tag70Length & 0xFF00) >> 8);
                    data[3] = (byte)((tag70Length & 0x00FF));
                    index = 4;
                }

                m_MAGNEFLEXCommon.debugMessage(" : MTAcquireResponseCodeManager:Build Approval");

                //Build 8A value
                if (isAppend8A)
                {
                    data[index++] = 0x8A;
                    data[index++] = 2;
                    // Code 0 writes 30 30, 1 writes 30 35, and 2 writes 5A 33. Any other value
                    // falls back to the same bytes as code 1.
                    switch (issuerRespCode)
                    {
                        case 0:
                            data[index++] = 0x30;
                            data[index++] = TAG_APPROVED;
                            break;
                        case 1:
                            data[index++] = 0x30;
                            data[index++] = TAG_DENIED;
                            break;
                        case 2:
                            data[index++] = 0x5A;
                            data[index++] = TAG_CALLBANK;
                            break;
                        default:
                            data[index++] = 0x30;
                            data[index++] = TAG_DENIED;
                            break;
                    }
                }

                if (issuerAuthenciationData != null)
                {
                    if (isAppend91)
                    {
                        //Build 91 Value
                        data[index++] = 0x91;
                        // The wrapper length is a single byte taken from the array length.
                        data[index++] = (byte)(issuerAuthenciationData.Length);
                        System.Buffer.BlockCopy(issuerAuthenciationData, 0, data, index, issuerAuthenciationData.Length);
                        index += issuerAuthenciationData.Length;
                    }
                    else
                    {
                        // Data already containing 8A or 91 is copied as-is, trusting its own TLV
                        // headers.
                        System.Buffer.BlockCopy(issuerAuthenciationData, 0, data, index, issuerAuthenciationData.Length);
                        index += issuerAuthenciationData.Length;
                    }
                }

                if (issuerScriptTag71 != null)
                {
                    // A script whose first byte is already 71 is copied unchanged as a complete
                    // TLV; otherwise a 71 tag and one-byte length are added. An empty array fails
                    // at this index read and surfaces as the wrapped exception.
                    if (issuerScriptTag71[0] != 0x71)
                    {
                        //Build 71 Value
                        data[index++] = 0x71;
                        data[index++] = (byte)((issuerScriptTag71.Length) & 0xFF);
                    }

                    System.Buffer.BlockCopy(issuerScriptTag71, 0, data, index, issuerScriptTag71.Length);
                    index += issuerScriptTag71.Length;
                }

                if (issuerScriptTag72 != null)
                {
                    // Same rule as for 71: a leading 72 byte means the script is copied without
                    // adding a header.
                    if (issuerScriptTag72[0] != 0x72)
                    {
                        //Build 72 Value
                        data[index++] = 0x72;
                        data[index++] = (byte)((issuerScriptTag72.Length) & 0xFF);
                    }
                    System.Buffer.BlockCopy(issuerScriptTag72, 0, data, index, issuerScriptTag72.Length);
                    index += issuerScriptTag72.Length;
                }

                // index now equals the real byte count, which may be less than the allocated size
                // because of the estimate slack.
                retBuffer = new byte[index];

                // The length form is still the one picked from the estimate, so only the value is
                // rewritten. For example, 20 bytes written in short form gives data[1] = 18, the
                // content after the 2-byte header.
                if (tag70Length < 0x80)
                {
                    data[1] = (byte)((index - 2) & 0x00FF);
                }
                else
                {
                    data[1] = 0x82;
                    data[2] = (byte)(((index - 4) & 0xFF00) >> 8);
                    data[3] = (byte)((index - 4) & 0x00FF);
                }

                System.Buffer.BlockCopy(data, 0, retBuffer, 0, index);
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:" + ex.Message);
                throw new Exception("Error while constructing Issuer Response Data:" + ex.Message);
            }

            m_MAGNEFLEXCommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:");

            return retBuffer;
        }

        /// <summary>
        /// Writes at fixed offsets. Bytes 0-1 hold the total length minus 2, then F9 82 and a
        /// two-byte length, then DFDF54 0A and the KSN at 10-19, then DFDF55 01 82 at 20-24, and
        /// DFDF25 with the serial length at 25-28. The serial starts at 29, followed by FA 82 and
        /// the data length, with the data itself at 33 plus the serial length. The offsets only
        /// line up when ksn is exactly 10 bytes.
        /// </summary>
        public byte[] ConstructAcquireResponseCommand(byte[] ksn, byte[] data,
            byte[] serial, bool isZeroPadding, bool isMac)
        {
            m_MAGNEFLEXCommon.debugMessage(" + MTAcquireResponseCodeManager:ConstructAcquireResponseCommand:IsMac=" +
                isMac.ToString() + ",IsZeroPadded=" + isZeroPadding.ToString());

            byte[] retValue = null;

            try
            {
                // CmdPtr is a byte, so 33 + serial length must stay at or below 255 for the
                // offsets and sizes below to be right.
                byte snLen = (byte)(serial.Length);

                byte SerialIndex = 29;
                byte KsnPtr = 10;
                byte CmdPtr = (byte)(33 + snLen);
                byte CmdPtrWitoutLength = (byte)(CmdPtr - 2);
                byte CmdPtrWithoutLengthAndOP = (byte)(CmdPtr - 6);

                byte[] command = new byte[data.Length + CmdPtr];

                m_MAGNEFLEXCommon.debugMessage(" : MTAcquireResponseCodeManager:Msg Size=" + (data.Length + CmdPtr));

                // The prefix excludes its own 2 bytes. For example, 20 data bytes with an 8-byte
                // serial give CmdPtr 41, a 61-byte command and a prefix of 59 (00 3B).
                byte dMsgLenHighByte = (byte)(((data.Length + CmdPtrWitoutLength) & 0xFF00) >> 8);
                byte dMsgLenLowByte = (byte)((data.Length + CmdPtrWitoutLength) & 0x00FF);

                int index = 0;
                command[index] = dMsgLenHighByte;
                command[++index] = dMsgLenLowByte;
                command[++index] = 0xF9;

                // The F9 length counts everything after the 6-byte header (2-byte prefix, F9, 82
                // and two length bytes). In the example above this is 55.
                int len = data.Length + CmdPtrWithoutLengthAndOP;
                command[++index] = 0x82;
                command[++index] = (byte)(((len) >> 8) & 0xFF);
                command[++index] = (byte)((len) & 0xFF);

                command[++index] = 0xDF;
                command[++index] = 0xDF;
                command[++index] = 0x54;
                command[++index] = 0x0A;
                if (ksn != null)
                {
                    // The KSN is copied to fixed offset 10 and index is moved past it, so the
                    // writes that follow continue at 20.
                    System.Buffer.BlockCopy(ksn, 0, command, KsnPtr, ksn.Length);
                    index += ksn.Length;
                }
                else
                {
                    // With no KSN, ten zero bytes fill the slot declared by the 0A length, keeping
                    // the later offsets fixed.
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                    command[++index] = 0x00;
                }
                command[++index] = 0xDF;
                command[++index] = 0xDF;
                command[++index] = 0x55;
                command[++index] = 0x01;
                command[++index] = 0x82;

                command[++index] = 0xDF;
                command[++index] = 0xDF;
                command[++index] = 0x25;
                command[++index] = snLen;

                // The serial is copied to fixed offset 29 rather than to index + 1; the two agree
                // only with a 10-byte KSN.
                System.Buffer.BlockCopy(serial, 0, command, SerialIndex, snLen);
                index += snLen;

                command[++index] = 0xFA;
                int dtLen1 = data.Length;
                command[++index] = 0x82;
                command[++index] = (byte)(((dtLen1) >> 8) & 0xFF);
                command[++index] = (byte)((dtLen1) & 0xFF);

                System.Buffer.BlockCopy(data, 0, command, CmdPtr, data.Length);

                if (isZeroPadding)
                {
                    int padding = 0;
                    if (command.Length > 0)
                    {
                        // Padding makes the part after the 2-byte prefix a multiple of 8. A
                        // 61-byte command has 59 % 8 = 3, so 5 zero bytes are added for 66 in
                        // total; the length prefix is not updated for them.
                        if (((command.Length - 2) % 8) > 0)
                        {
                            padding = 8 - ((command.Length - 2) % 8);
                        }
                    }
                    m_MAGNEFLEXCommon.debugMessage(" : MTAcquireResponseCodeManager:Msg Size=" + command.Length + "Padded=" + padding);

                    // When isMac is set, 4 more bytes are reserved at the end and left as zero by
                    // this method.
                    retValue = new byte[command.Length + padding + (isMac == true ? 4 : 0)];
                    System.Buffer.BlockCopy(command, 0, retValue, 0, command.Length);
                    for (int i = 0; i < padding; i++)
                    {
                        retValue[command.Length + i] = 0x00;
                    }
                }
                else
                {
                    retValue = new byte[command.Length + (isMac == true ? 4 : 0)];
                    System.Buffer.BlockCopy(command, 0, retValue, 0, command.Length);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this one rethrows without a debug log, and the message
                // has no separator before the inner text.
                throw new Exception("Error while constructing ARPC message" + ex.Message);
            }

            m_MAGNEFLEXCommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructAcquireResponseCommand");

            return retValue;
        }

        /// <summary>
        /// Builds the tag 70 template and then frames it. For eDynamo the KSN argument is ignored
        /// in favour of ten zero bytes, and a 4-byte tail is reserved; other device types use the
        /// supplied KSN with no tail.
        /// </summary>
        public byte[] ConstructARPCFromIssuerRespData(MAGNEFLEXCommon.MTDeviceType lpDeviceType, byte[] ksn, byte[] deviceSerialNumber, bool isZeroPadding,
            byte issuerRespCode, byte[] issuerAuthenciationData, byte[] issuerScriptTag71, byte[] issuerScriptTag72)
        {
            m_MAGNEFLEXCommon.debugMessage(" + MTAcquireResponseCodeManager:ConstructARPCFromIssuerRespData");

            byte[] retValue = null;
            try
            {
                byte[] Tag70Data = ConstructIssuerResponseData(issuerRespCode, issuerAuthenciationData, issuerScriptTag71,
                                                               issuerScriptTag72);

                if (lpDeviceType != MAGNEFLEXCommon.MTDeviceType.eDynamo)
                {
                    retValue = ConstructAcquireResponseCommand(ksn, Tag70Data, deviceSerialNumber, isZeroPadding, false);
                }
                else
                {
                    retValue = ConstructAcquireResponseCommand(null, Tag70Data, deviceSerialNumber, isZeroPadding, true);
                }
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructARPCFromIssuerRespData:Error" + ex.Message);
                // Errors from the inner methods are wrapped again, so their messages arrive nested
                // inside this one.
                throw new Exception("Error while constructing Issuer Response Data" + ex.Message);
            }

            return retValue;
        }
    }
}
