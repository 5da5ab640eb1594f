/*
 * Drives a card device's certificate and key-loading commands through
 * IDTechSDK.IDTechComm.sendCommand, and runs a remote key injection exchange with an HTTP key
 * server. Each device method builds a command, sends it, applies one shared reply check (status at
 * byte 4, device error code in bytes 5–6) and cuts length-prefixed fields out of the reply.
 * ws_processRKI_TWS copies its settings into static fields, gets a token through getRKIToken or
 * getDataPowerToken, then starts a background worker that alternates device calls with XML posts
 * made by postXMLData. parseXML stores each server reply in the static x* fields that the next
 * step reads, and the worker ends by logging a SUCCESS or FAILURE receipt.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Diagnostics;
using System.Reflection;
using IDTechSDK;

namespace SpectrumPro_ws
{
    class IDTech_ws
    {
        ///Variable declaration
        private static String kioskLocation = "";
        /// <summary>
        /// Like kioskLocation, this is set already XML-escaped by ws_processRKI_TWS and written
        /// into request and receipt XML as it is. When it is empty, the KioskNumber element is left
        /// out of the first request.
        /// </summary>
        private static String kioskNumber = "";
        /// <summary>
        /// Key server endpoint for every postXMLData call. ws_processRKI_TWS stops with
        /// DO_NO_VERIFICATION when it is null or empty. It rejects the value unless it begins with
        /// http in any case and parses as a Uri.
        /// </summary>
        private static String remoteKeyInjectionURL = "";
        /// <summary>
        /// Held in seconds. Callers multiply it by 1000 before passing it on, so the default 2
        /// becomes a 2000 ms HttpWebRequest.Timeout in postXMLData.
        /// </summary>
        private static int connectionTimeout = 2;
        /// <summary>
        /// Passed to tokenURL. Whatever tokenURL returns becomes the destination URL of the token
        /// request.
        /// </summary>
        private static String remoteKeyInjectionDiscoveryURL = "";
        /// <summary>
        /// Together with useCSS, this picks the token path. useToken alone routes to
        /// getDataPowerToken, useCSS alone routes to getRKIToken, and both or neither give an empty
        /// token.
        /// </summary>
        private static bool useToken = false;
        /// <summary>
        /// With both flags false, ws_processRKI_TWS skips the token request entirely and posts to
        /// the key server without an Authorization header.
        /// </summary>
        private static bool useCSS = false;
        /// <summary>
        /// Sent as apiKey in getRKIToken's JSON body, or as the username when getDataPowerToken
        /// handles the request.
        /// </summary>
        private static String token = "";
        /// <summary>
        /// Sent as encryptionKey in the JSON body, or as the password in getDataPowerToken's form
        /// body.
        /// </summary>
        private static String key = "";
        /// <summary>
        /// Sent as application in the JSON body, or as the scope in getDataPowerToken's form body.
        /// </summary>
        private static String application = "";
        /// <summary>
        /// Sent as applicationProfile in the JSON body. When getDataPowerToken handles the call, it
        /// receives this value as deviceID.
        /// </summary>
        private static String applicationProfile = "";

        private static String lastAccessToken = "";
        private static DateTime TokenExpiration = DateTime.Now;

        /// <summary>
        /// Cleared at the start of getDataPowerToken. It is then set to the exception text (the
        /// inner exception's, when there is one), or to "Rejected" when GetResponse succeeds with a
        /// status other than 200.
        /// </summary>
        private static String _lastdatapowertokenerror = "";

        /// <summary>
        /// Caches the value tokenURL last extracted. While it is non-empty, tokenURL returns it
        /// without any HTTP call, and nothing in this class clears it again.
        /// </summary>
        private static String rkiurl = "";

        //Receipt Variables
        private static bool isRKIToken = false;
        /// <summary>
        /// This and the x* fields below hold the text of the matching elements from the last reply
        /// passed to parseXML. parseXML resets all of them to empty or false before reading.
        /// </summary>
        private static string xSource = "";
        private static string xAmount = "";
        private static string xPAN = "";
        private static string xExp = "";
        private static string xTrack2 = "";
        private static string xKSN = "";
        private static string xTranCode = "";
        private static string xMethod = "";
        private static string xCardBrand = "";
        private static string xInvoice = "";
        private static string xMaskedPan = "";
        private static string xMaskedTrack = "";
        private static string xMerchantName = "";
        private static string xKioskLocation = "";
        private static string xKioskNumber = "";
        private static string xSimulate = "";
        private static bool xPANError = false;
        private static bool xAcctError = false;
        /// <summary>
        /// The Stage text is placed ahead of TextResponse in the reason of a CmdStatus failure
        /// receipt.
        /// </summary>
        private static string xStage = "";
        /// <summary>
        /// Hex text from the first server reply. It must have at least 2 characters to pass the
        /// worker's check, and it is converted with getByteArray to become ws_sendCertificates'
        /// first field.
        /// </summary>
        private static string xE_Cert = "";
        /// <summary>
        /// The second hex certificate from the first reply; it becomes ws_sendCertificates' second
        /// field.
        /// </summary>
        private static string xS_Cert = "";
        /// <summary>
        /// Read from both the first and the second server reply. The value from the second reply is
        /// what ws_keyLoading and ws_verifyKeys receive, because parseXML overwrites it.
        /// </summary>
        private static string xNonceH = "";
        /// <summary>
        /// Hex from the second reply. It is passed to ws_keyLoading as sign2 and must have at least
        /// 2 characters.
        /// </summary>
        private static string xSign2 = "";
        /// <summary>
        /// SKT and EKS from the second reply become the skt and ans1 arguments of ws_keyLoading.
        /// </summary>
        private static string xSKT = "";
        private static string xEKS = "";
        /// <summary>
        /// Server text that failure receipts append after Stage. The worker prefixes its own
        /// messages to it when a required field is absent.
        /// </summary>
        private static string xTextResponse = "";
        /// <summary>
        /// Converted with Convert.ToInt32 and passed as keyRemain. ws_keyLoading stores that as a
        /// single byte, so 300 would be sent as 44.
        /// </summary>
        private static string xNumKeys = "";
        private static string xUseToken = "";
        /// <summary>
        /// A value of FAILURE, in any case, stops the worker with a failure receipt after each
        /// server reply. Any other value, including empty, lets it continue.
        /// </summary>
        private static string xCmdStatus = "";
        private static string xFile = "";

        /// <summary>
        /// Every member is static, so an instance carries no state of its own.
        /// </summary>
        public IDTech_ws()
        {       
            //Constructor
        }

        #region Native Methods from HID Dll - WinServices version

        /*
        * Gets the product name and file version of this assembly.
        */
        public static string DLL_Version()
        {
            string applicationName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string applicationVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0} v{1}", applicationName, applicationVersion);
        }

        /*
         * Sends initialize command to the device.
         * A response to this is required when initialization of the device is done.
         * If the application does not call this function, the device will not be able to accept other commands.
         * This is the only command the device will accept before being initialized.
         * If the failure occurs during the command transfer, then the error code will be returned.
         */
        public static RETURN_CODE ws_initializeDevice()
        {
            byte[] resp = new byte[0];
            byte[] cmd = new byte[0];
            RETURN_CODE errCode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // For a 14-character yyyyMMddHHmmss stamp, Substring(8, 6) is the HHmmss part that is
            // appended to the command, which goes framed (7E, length, command, LRC, 7E).
            String dt = DateTime.Now.ToString("yyyyMMddHHmmss");

            //Sends command to initialize the device (x31)
            cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("128031" + dt.Substring(8, 6)));
            // A command shorter than 8 bytes is reported as a bad parameter before anything is
            // sent. Most device methods below repeat this same test.
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // resp is passed by ref, and the checks below read whatever array it holds afterwards.
            // Throughout this file, commands framed by makeCommand are sent with false and
            // unframed ones with true.
            errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, false, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // Transport errors from sendCommand are returned unchanged, before the reply is
                // looked at.
                return errCode;
            }
            // The status byte sits at resp[4]. A 7–8 byte reply whose resp[3] is 0x10 carries a
            // device error code in resp[5..6], read big-endian: 0x01 and 0x23 give 0x0123.
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                // Any other reply that is short or has a non-zero status gives RESP_BAD. For
                // example, a 9-byte reply with status 0x01 ends here, because only 7- or 8-byte
                // replies carry a decoded error code.
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // Reaching this line means errCode is still DO_SUCCESS and the reply had status 0 with
            // at least 8 bytes.
            return errCode;
        }

        /*
         * Sends a command to validate the device's certificate chain.
         * This step will check if all the certificates (leaf to root) in the chain are correct and there are no case of certificates being revoked.
         */
        public static RETURN_CODE ws_ValidateCertificateTree()
        {
            byte[] resp = new byte[24];
            byte[] cmd = new byte[0];
            RETURN_CODE errCode;
            System.DateTime dt = System.DateTime.Now;
            String theDT = dt.ToString("yyyyMMddHHmmss");

            // Unlike ws_initializeDevice, the whole 14-digit yyyyMMddHHmmss stamp follows the
            // fixed prefix. The command is not passed through makeCommand, so it goes with true.
            cmd = IDTechSDK.Common.getByteArray("0380008B8400" + theDT);
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            // Same reply rule as ws_initializeDevice: a reply of 8 or more bytes with status 0 at
            // byte 4 is success, and nothing else is read from it.
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            return errCode;
        }

        /*
         * Sends a command to set the serial number of the device.
         */
        public static RETURN_CODE ws_setSerialNumber(String serialNumber)
        {
            //Receipt Variables
            byte[] resp = new byte[5];
            // The serial must be non-null and exactly 16 characters. Anything else fails before
            // any device traffic.
            if (serialNumber == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (serialNumber.Length != 16)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // The serial is converted with stringToHexString and appended to 0683. The result is
            // sent unframed with true, without the 8-byte length test that the other commands
            // apply.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(IDTechSDK.Common.getByteArray("0683" + IDTechSDK.Common.stringToHexString(serialNumber)), ref resp, true, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            return errCode;
        }

        /*
        * Sends a command to load an SSL certificate to the IDTech internal memory (used for TLS session).
        */
        public static RETURN_CODE ws_loadSSLCert(String name, String dataDER)
        {
            // Null is tested before Length, so Length is never read on a null string. Both values
            // must also be non-empty.
            if (name == null || dataDER == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (name.Length == 0 || dataDER.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            // The name goes as ASCII and the certificate (DER, as hex) as bytes.
            cmd = certCommand("7B8A82", Encoding.ASCII.GetBytes(name), IDTechSDK.Common.getByteArray(dataDER));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            // Only the transport result is returned. resp is not inspected here, unlike the
            // status-checked commands, and the same holds for the delete, revoke and update
            // certificate commands.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, "");
            return errCode;
        }

        /*
        * Sends a command to delete an SSL certificate from the device internal memory. 
        */
        public static RETURN_CODE ws_deleteSSLCert(String name)
        {
            if (name == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (name.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            // Only the name field is sent. For example, name "ab" gives 7D 8A 82, then 05 00 as
            // the length, then 02 00, then 61 62.
            cmd = certCommand("7D8A82", Encoding.ASCII.GetBytes(name));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, "");
            return errCode;
        }

        /*
        * Sends a command to revoke an SSL certificate from the device internal memory.
        */
        public static RETURN_CODE ws_revokeSSLCert(String name)
        {
            if (name == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (name.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            // Same single-field layout as ws_deleteSSLCert; only the three command bytes differ.
            cmd = certCommand("7F8A82", Encoding.ASCII.GetBytes(name));

            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, "");
            return errCode;
        }

        /*
        * Sends a command to obtain the certificate chain type of the device.
        */
        public static RETURN_CODE ws_getCertChainType(ref int type)
        {
            byte[] resp = new byte[1];
            byte[] cmd = new byte[0];
            // A command with no data goes framed (7E, length, command, LRC, 7E).
            cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("5D8A82"));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            // Success needs at least 8 bytes with status 0, so the type byte at index 5 always
            // exists when it is read.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, false, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // The chain type is the byte after the status.
            type = resp[5];
            return errCode;
        }

        /*
        * Sends a command to update a root certificate to the IDtech internal memory.
        */
        public static RETURN_CODE ws_updateRootCertificate(String name, String dataDER, String signature)
        {
            if (name == null || dataDER == null || signature == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (name.Length == 0 || dataDER.Length == 0 || signature.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            byte[] resp = new byte[3];
            byte[] cmd = new byte[0];
            // Three length-prefixed fields follow in order: the ASCII name, the certificate bytes,
            // and the signature bytes. The signature is converted with getByteArray, like dataDER.
            cmd = certCommand("798A82", Encoding.ASCII.GetBytes(name), IDTechSDK.Common.getByteArray(dataDER), IDTechSDK.Common.getByteArray(signature));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, "");
            return errCode;
        }

        /*
        * Sends a command to sign a CSR. The command will create a CSR request that needs to be signed and upload to the device.
        */
        public static RETURN_CODE ws_requestCSR(ref RequestCSR csr)
        {
            // csr is only null-checked. Nothing is read from it or written to it, and
            // sendCommand's result is returned without inspecting resp.
            if (csr == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            byte[] resp = new byte[1];
            byte[] cmd = new byte[0];
            cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("5B8A82"));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, false, "");
            return errCode;
        }

        /*
        * Sends a command to retrieve the device CSR.
        */
        public static RETURN_CODE ws_getCSR(ref byte[] encCSR, ref byte[] signCSR)
        {
            //Receipt Variables
            byte[] resp = new byte[256];
            byte[] cmd = new byte[4];
            // The request is framed (7E, length, command, LRC, 7E).
            cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("0681"));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            // getCSR and getCertificate pass 60 where the other status-checked calls pass 20.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, false, 60, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }

            // Lengths are little-endian, with byte 5 as the low byte. For example, 0x10 followed
            // by 0x01 gives 16 + 1*256 = 272.
            int encLength = resp[5] + resp[6] * 256;
            // This makes room for the two sign-length bytes at 7+encLength and 8+encLength before
            // they are read.
            if (9 + encLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // Layout: the encrypted CSR length is in bytes 5–6, its data starts at byte 7, the
            // sign length follows immediately, and the sign data starts at 9+encLength. An
            // encrypted CSR of 100 and a sign of 64 put the sign at bytes 109–172, so the reply
            // needs 173 bytes.
            int signLength = (resp[7 + encLength]) + (resp[8 + encLength] * 256);
            if (9 + encLength + signLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // The ref arrays are replaced only after both lengths fit. On every earlier return
            // they keep what the caller passed.
            encCSR = new byte[encLength];
            signCSR = new byte[signLength];
            Array.Copy(resp, 7, encCSR, 0, encCSR.Length);
            Array.Copy(resp, 9 + encCSR.Length, signCSR, 0, signCSR.Length);
            return errCode;
        }

        /*
        * Sends a command to send certificates to the device.
        */
        public static RETURN_CODE ws_sendCertificates(Byte[] certCEK, Byte[] certCSK)
        {
            //Receipt Variables
            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            // Both certificates must be non-null and at least one byte long. Otherwise the call
            // returns a bad parameter without contacting the device.
            if (certCEK == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (certCEK.Length < 1)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (certCSK == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (certCSK.Length < 1)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            int encLength = certCEK.Length;
            int signLength = certCSK.Length;

            // The command is 9 header and length bytes plus both payloads. For example, CEK 300
            // and CSK 200 give 509 bytes, and bytes 3–4 hold 505 as F9 01.
            cmd = new byte[9 + encLength + signLength];
            cmd[0] = (byte)0x7A;
            cmd[1] = (byte)0x8A;
            cmd[2] = (byte)0x82;
            // Every length field is little-endian and stores only the low 16 bits of its value.
            cmd[3] = (byte)(cmd.Length - 4 & 0xFF);
            cmd[4] = (byte)(cmd.Length - 4 >> 8 & 0xFF);
            cmd[5] = (byte)(encLength & 0xFF);
            cmd[6] = (byte)(encLength >> 8 & 0xFF);

            Array.Copy(certCEK, 0, cmd, 7, encLength);
            // The CSK length comes immediately after the CEK data, so its offset moves with
            // encLength: 307–308 in the 300/200 example.
            cmd[7 + encLength] = (byte)(signLength & 0xFF);
            cmd[8 + encLength] = (byte)(signLength >> 8 & 0xFF);

            Array.Copy(certCSK, 0, cmd, 9 + encLength, signLength);
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // Only the status check follows; this command's reply carries no data that this method
            // reads.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            return errCode;
        }

        /*
         * Sends a command to retrieve the device's certificate.
         */
        public static RETURN_CODE ws_getCertificate(ref Byte[] certCSK)
        {
            //Receipt Variables
            byte[] resp = new byte[256];
            byte[] cmd = new byte[6];
            // The framed request 1A86000102 gets a reply with the certificate length in bytes 5–6
            // and the certificate from byte 7.
            cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("1A86000102"));
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, false, 60, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // For example, 0x20 followed by 0x03 gives 32 + 768 = 800 bytes, so the reply must be
            // at least 807 bytes long.
            int certLength = resp[5] + resp[6] * 256;
            if (7 + certLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // certCSK is replaced only when the declared length fits the reply. On failure it
            // keeps the caller's value.
            certCSK = new byte[certLength];
            Array.Copy(resp, 7, certCSK, 0, certCSK.Length);
            return errCode;
        }

        /*
         * Sends a command to upload a server signed certificate to the device.
         */
        public static RETURN_CODE ws_sendCertificate(Byte[] cert)
        {
            //Receipt Variables
            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            if (cert == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            if (cert.Length < 1)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            int certLength = cert.Length;

            // The array is 8 + certLength bytes, but the header and data fill only 7 + certLength,
            // so the last byte stays 0 and is sent. For example, a 100-byte certificate makes a
            // 108-byte command with 104 in bytes 3–4.
            cmd = new byte[8 + certLength];
            cmd[0] = (byte)0x7A;
            cmd[1] = (byte)0x8A;
            cmd[2] = (byte)0x82;
            cmd[3] = (byte)(cmd.Length - 4 & 0xFF);
            cmd[4] = (byte)(cmd.Length - 4 >> 8 & 0xFF);
            cmd[5] = (byte)(certLength & 0xFF);
            cmd[6] = (byte)(certLength >> 8 & 0xFF);

            Array.Copy(cert, 0, cmd, 7, cert.Length);
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // This call uses the sendCommand overload without the numeric argument, as the SSL
            // certificate commands do, and then applies the usual status check.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            return errCode;
        }

        /*
         * Sends a command to sign a CSR generated by the device using a given username and password.
         */
        public static RETURN_CODE ws_signCSR(ref SigningRequest sign)
        {
            // sign must be non-null, because its fields are written and read directly.
            RETURN_CODE returncode = RETURN_CODE.RETURN_CODE_GENERIC_ERR;
            // errorMessage tracks progress. It reads "Process not called" if the CSR check fails
            // and "About to do WebRequest" after a successful call, and an exception replaces it
            // with the exception's message.
            sign.errorMessage = "Process not called";

            //Error checking
            if (sign.CSR == null || sign.CSR.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            returncode = RETURN_CODE.RETURN_CODE_GENERIC_ERR;
            sign.errorMessage = "About to do WebRequest";

            try
            {
                // The CSR bytes travel to the signing service as a hex string.
                String _strHex = IDTechSDK.Common.getHexStringFromBytes(sign.CSR);

                IDTechSDK.PKIService.CertService _certServ = new IDTechSDK.PKIService.CertService();
                IDTechSDK.PKIService.SecuredWebServiceHeader _certHeader = new IDTechSDK.PKIService.SecuredWebServiceHeader();
                _certHeader.Username = sign.userName; //IDP username
                _certHeader.Password = sign.userPassword; //IDP password

                _certHeader.DeviceSerialNumber = sign.deviceSN; //Device Serial Number
                _certHeader.CertSerialNumber = sign.certSN; //Cert Serial Number
                _certHeader.ProductName = sign.productName; //Product/Application Name
                _certServ.SecuredWebServiceHeaderValue = _certHeader;
                // userPassword is overwritten with the text of AuthenticateUser's result. The
                // header was already built from the original value, so the request itself is
                // unaffected.
                sign.userPassword = _certServ.AuthenticateUser().ToString();
                // Signing runs only after AuthenticateUser returns. Its result text goes into
                // responseXML, and success is reported.
                sign.responseXML = _certServ.Signing(_strHex).ToString();
                returncode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            catch (Exception ex)
            {
                // Any exception from building the header, AuthenticateUser or Signing ends here
                // with DO_FAILURE. responseXML keeps whatever it held before.
                sign.errorMessage = ex.Message;
                returncode = RETURN_CODE.RETURN_CODE_DO_FAILURE;
            }
            return returncode;
        }

        /*
         * Sends a command to start the loading keys on the device. This function will return request from device for KEYS encrypted and signed.
         */
        public static RETURN_CODE ws_keyRequest(byte[] nonceH, ref int keys, ref byte[] sign1, ref byte[] nonceD)
        {
            //Receipt Variables
            byte[] resp = new byte[64];
            byte[] cmd = new byte[0];
            if (nonceH == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // Layout: 7C 8E 82, the nonce length as one byte, a 0 byte, the nonce from byte 5,
            // then two trailing 0 bytes. A 16-byte nonce gives a 23-byte command. A length over
            // 255 keeps only its low byte.
            cmd = new byte[7 + nonceH.Length];
            cmd[0] = (byte)0x7C;
            cmd[1] = (byte)0x8E;
            cmd[2] = (byte)0x82;
            cmd[3] = (byte)nonceH.Length;
            cmd[4] = (byte)0x00; //bPort not Used	
            Array.Copy(nonceH, 0, cmd, 5, nonceH.Length);

            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // keys is written before the length checks, so a reply that fails them still changes
            // the caller's keys. The nonce length is in bytes 6–7 and the nonce starts at byte 8.
            keys = resp[5];
            int nonceLength = resp[6] + resp[7] * 256;
            // This checks for room for the sign-length bytes at 9+n and 10+n; the byte at 8+n is
            // skipped.
            if (11 + nonceLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // For example, a 16-byte nonce and a 64-byte sign put the nonce at 8–23, the sign
            // length at 25–26 and the sign at 27–90, so the reply needs 91 bytes.
            int signLength = (resp[9 + nonceLength]) + (resp[10 + nonceLength] * 256);
            if (11 + nonceLength + signLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            nonceD = new byte[nonceLength];
            Array.Copy(resp, 8, nonceD, 0, nonceD.Length);
            sign1 = new byte[signLength];
            Array.Copy(resp, 11 + nonceD.Length, sign1, 0, sign1.Length);
            return errCode;
        }

        /*
        * Sends a command to load the keys to the device.
        */
        public static RETURN_CODE ws_keyLoading(int keyRemain, bool success, byte[] skt, byte[] ans1, byte[] nonceH, byte[] sign2)
        {
            //Receipt Variables
            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            // All four arrays must be non-null, because their lengths size the command. The 20
            // fixed bytes are 5 header bytes, 7 single-byte settings at 5–11, and four 2-byte
            // lengths.
            cmd = new byte[20 + skt.Length + ans1.Length + nonceH.Length + sign2.Length];
            cmd[0] = (byte)0x7E;
            cmd[1] = (byte)0x8E;
            cmd[2] = (byte)0x82;
            cmd[3] = (byte)(cmd.Length - 4 & 0xFF);
            cmd[4] = (byte)(cmd.Length - 4 >> 8 & 0xFF);
            cmd[5] = (byte)0x00; //Key Type
            cmd[6] = (byte)0x00; //Key ID
            // keyRemain is stored as one byte, so 300 would be stored as 44.
            cmd[7] = (byte)keyRemain; //keyRemain
            cmd[8] = (byte)0x00; //Plain
            cmd[9] = (byte)0x00; //Encrypt
            cmd[10] = (byte)0x00; //MAC
            // Byte 11 stays 0 when success is false.
            if (success)
            {
                cmd[11] = (byte)0x01;
            }
            // Each field follows its own 2-byte little-endian length. For skt 16, ans1 32, nonceH
            // 16 and sign2 256, the ans1 length sits at 30–31, the nonceH length at 64–65, the
            // sign2 length at 82–83, and the command is 340 bytes.
            cmd[12] = (byte)(skt.Length & 0xFF);
            cmd[13] = (byte)(skt.Length >> 8 & 0xFF);
            Array.Copy(skt, 0, cmd, 14, skt.Length);
            cmd[14 + skt.Length] = (byte)(ans1.Length & 0xFF);
            cmd[15 + skt.Length] = (byte)(ans1.Length >> 8 & 0xFF);
            Array.Copy(ans1, 0, cmd, 16 + skt.Length, ans1.Length);
            cmd[16 + skt.Length + ans1.Length] = (byte)(nonceH.Length & 0xFF);
            cmd[17 + skt.Length + ans1.Length] = (byte)(nonceH.Length >> 8 & 0xFF);
            Array.Copy(nonceH, 0, cmd, 18 + skt.Length + ans1.Length, nonceH.Length);
            cmd[18 + skt.Length + ans1.Length + nonceH.Length] = (byte)(sign2.Length & 0xFF);
            cmd[19 + skt.Length + ans1.Length + nonceH.Length] = (byte)(sign2.Length >> 8 & 0xFF);
            Array.Copy(sign2, 0, cmd, 20 + skt.Length + ans1.Length + nonceH.Length, sign2.Length);
            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // Only the status is checked after this; the reply carries nothing that this method
            // reads.
            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            return errCode;
        }

        /*
        * Sends a command to verify keys on the device.
        */
        public static RETURN_CODE ws_verifyKeys(byte[] nonceH, ref byte[] KVS, ref byte[] nonceD, ref byte[] sign3)
        {
            //Receipt Variables
            byte[] resp = new byte[64];
            byte[] cmd = new byte[0];
            if (nonceH == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            // Same layout as ws_keyRequest (header, one-byte nonce length, a 0 byte, the nonce,
            // two trailing zeros), but with command byte 78.
            cmd = new byte[7 + nonceH.Length];
            cmd[0] = (byte)0x78;
            cmd[1] = (byte)0x8E;
            cmd[2] = (byte)0x82;
            cmd[3] = (byte)nonceH.Length;
            cmd[4] = (byte)0x00; //bPort not Used	
            Array.Copy(nonceH, 0, cmd, 5, nonceH.Length);

            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, true, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            // index shifts every offset below by 7. Bytes 5–13 of the reply are not read.
            int index = 7;
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // The reply must hold the KVS length bytes at 14 and 15.
            if (9 + index > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // Each field is one skipped byte, a 2-byte little-endian length, then the data. With
            // KVS 8, sign 4 and nonce 16: KVS length at 14–15, KVS at 16–23, sign length at 25–26,
            // sign at 27–30, nonce length at 32–33, nonce at 34–49, and the final check needs 50
            // bytes.
            int kvsLength = resp[7 + index] + resp[8 + index] * 256;
            // Each check confirms that the next length's two bytes exist before they are read.
            if (12 + index + kvsLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            int signLength = (resp[10 + index + kvsLength]) + (resp[11 + index + kvsLength] * 256);
            if (15 + index + kvsLength + signLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            int nonceLength = (resp[13 + index + kvsLength + signLength]) + (resp[14 + index + kvsLength + signLength] * 256);
            if (15 + index + kvsLength + signLength + nonceLength > resp.Length)
            {
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            // The three ref arrays change only after every check has passed.
            KVS = new byte[kvsLength];
            Array.Copy(resp, 9 + index, KVS, 0, KVS.Length);
            sign3 = new byte[signLength];
            Array.Copy(resp, 12 + index + KVS.Length, sign3, 0, sign3.Length);
            nonceD = new byte[nonceLength];
            Array.Copy(resp, 15 + index + KVS.Length + sign3.Length, nonceD, 0, nonceD.Length);
            return errCode;
        }

        /*
        * Sends a command to initiate the key loading mode in the device. This needs to be done once before loading any keys.
        */
        public static RETURN_CODE ws_initiateKeyLoading(bool isAsymmetric)
        {
            //Receipt Variables
            byte[] resp = new byte[2];
            byte[] cmd = new byte[0];
            // 0682 is built first and then replaced with 5A8E8200 when isAsymmetric is true. Both
            // go through makeCommand and are sent with false.
            cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("0682"));
            if (isAsymmetric)
            {
                cmd = IDTechSDK.Common.makeCommand(IDTechSDK.Common.getByteArray("5A8E8200"));
            }

            if (cmd.Length < 8)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }

            RETURN_CODE errCode = IDTechSDK.IDTechComm.sendCommand(cmd, ref resp, false, 20, "");
            if (errCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return errCode;
            }
            if (resp.Length < 8 || resp[4] != 0x00)
            {
                if (resp.Length == 7 || resp.Length == 8)
                {
                    if (resp[3] == 0x10)
                    {
                        return (RETURN_CODE)((resp[5] << 8) + resp[6]);
                    }
                }
                return RETURN_CODE.RETURN_CODE_RESP_BAD;
            }
            return errCode;
        }
        #endregion

        #region Customized private methods 

        /*
         * Builds a certificate command in the form of ws_sendCertificates: the three command bytes,
         * the length at 3–4, then each field after its own 2-byte little-endian length.
         */
        private static byte[] certCommand(String code, params byte[][] fields)
        {
            // The length starts with the 5 header bytes and adds 2 length bytes plus the data for
            // each field. For example, name "ab" and a 3-byte certificate give 5 + 4 + 5 = 14
            // bytes.
            int length = 5;
            for (int i = 0; i < fields.Length; i++)
            {
                // fields[i].Length is read here, so every field array must be non-null.
                length = length + 2 + fields[i].Length;
            }
            byte[] cmd = new byte[length];
            // Only the first 3 bytes of the decoded code are used. A code shorter than 3 bytes
            // makes Array.Copy throw.
            Array.Copy(IDTechSDK.Common.getByteArray(code), 0, cmd, 0, 3);
            // Bytes 3–4 hold the total minus 4, little-endian. In the 14-byte example that is 10,
            // written as 0A 00.
            cmd[3] = (byte)(cmd.Length - 4 & 0xFF);
            cmd[4] = (byte)(cmd.Length - 4 >> 8 & 0xFF);
            int index = 5;
            for (int i = 0; i < fields.Length; i++)
            {
                // Each field gets the low 16 bits of its length, then its bytes. For "ab" that
                // means 02 00 at 5–6, the name at 7–8, the certificate length at 9–10 and the
                // certificate data at 11–13.
                cmd[index] = (byte)(fields[i].Length & 0xFF);
                cmd[index + 1] = (byte)(fields[i].Length >> 8 & 0xFF);
                Array.Copy(fields[i], 0, cmd, index + 2, fields[i].Length);
                index = index + 2 + fields[i].Length;
            }
            return cmd;
        }


        /// <summary>
        /// Creates an Access Token
        /// </summary>
        /// <param name="myurl"></param>
        /// <returns></returns>
        private static String tokenURL(String myurl)
        {
            // A non-empty cached value short-circuits the request. Once a value is cached, myurl
            // is ignored for the rest of the process.
            if (rkiurl != null)
            {
                if (rkiurl.Length > 0)
                {
                    return rkiurl;
                }
            }

            // This sets the process-wide protocol to TLS 1.2 before creating the request. The
            // token and post helpers set it the same way.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(myurl);
            req.Accept = "application/json";
           
            string _responseBody = "";

            // The POST carries an empty body, written as zero bytes below.
            req.Method = "POST";
            Stream requestStream = null;
            try
            {
                requestStream = req.GetRequestStream();
                requestStream.Write(new byte[0], 0, 0); //send request
                requestStream.Close();
            }
            catch (System.Net.WebException ex)
            {
                // If opening the request stream fails, this returns a FAILURE receipt XML instead
                // of a URL. That text does not start with http, so the token helpers return "" and
                // ws_processRKI_TWS stops with DO_NO_VERIFICATION.
                return rStreamError(ex.Message);
            }

            try
            {
                // HttpWebRequest throws WebException for error statuses, and that is handled
                // below. A success status other than 200 falls through to the final empty return.
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();

                //The webservice returns http code 200 if successful, everything else is a failure.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    _responseBody = reader.ReadToEnd();
                    response.Close();
                    // The body is checked for "access_token", and the value is read from that
                    // element after converting the JSON to XML with JsonReaderWriterFactory.
                    if (_responseBody.Contains("access_token"))
                    {
                        rkiurl = XElement.Load(System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(UTF8Encoding.UTF8.GetBytes(_responseBody), new XmlDictionaryReaderQuotas())).XPathSelectElement("access_token").Value;
                        // The value is cached in rkiurl. For example, the body
                        // {"access_token":"abc"} caches and returns abc.
                        return rkiurl;
                    }
                    else
                    {
                        return "";
                    }
                }           
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    ex.Response.Close();
                }
                // The error response is closed so its connection is released, and no value is
                // cached.
                return "";
            }
            return "";
        }
        
        /// <summary>
        /// GetLocalIPv4
        /// </summary>
        /// <param name="_type"></param>
        /// <returns></returns>
        public static String GetLocalIPv4(NetworkInterfaceType _type)
        {
            // Returns "" when no interface of the requested type is up with an IPv4 address.
            String output = "";
            NetworkInterface[] myNics = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < myNics.Length; i = i + 1)
            {
                NetworkInterface item = myNics[i];
                if (item.NetworkInterfaceType == _type)
                {
                    if (item.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                // Later matches overwrite earlier ones. The result is therefore
                                // the last IPv4 unicast address of the last matching interface, in
                                // enumeration order.
                                output = ip.Address.ToString();
                            }

                        }

                    }
                }
            }
            return output;
        }
        
        /// <summary>
        /// myIP
        /// </summary>
        /// <returns></returns>
        public static String myIP()
        {
            String ip = "";
            // Ethernet is tried first, and Wireless80211 only when Ethernet yields nothing. The
            // result is "" when neither yields an address.
            ip = GetLocalIPv4(NetworkInterfaceType.Ethernet);
            if (ip == null || ip.Length == 0)
            {
                ip = GetLocalIPv4(NetworkInterfaceType.Wireless80211);
            }
            return ip;
        }


        /// <summary>
        /// getDataPowerToken
        /// </summary>
        /// <param name="destinationUrl"></param>
        /// <param name="clientID"></param>
        /// <param name="clientSecret"></param>
        /// <param name="scope"></param>
        /// <param name="deviceID"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private static String getDataPowerToken(String destinationUrl, String clientID, String clientSecret, String scope, String deviceID, int timeout)
        {
            // Cleared on every call, so it describes only the latest attempt.
            _lastdatapowertokenerror = "";
            // Routing by the flags: useCSS alone hands the call to getRKIToken with the same
            // arguments, and both flags or neither return "". Only useToken alone continues here.
            // getRKIToken routes the opposite way, so each flag pair ends in exactly one method.
            if (useCSS == true && useToken == false)
            {
                return getRKIToken(destinationUrl, clientID, clientSecret, scope, deviceID, timeout);
            }
            if (useCSS == true && useToken == true) { return ""; }
            if (useCSS == false && useToken == false) { return ""; }
            // Marks the bearer path, so postXMLData later sends "Bearer " plus the token and
            // leaves Accept unset.
            isRKIToken = false;
            if (destinationUrl == null) { return ""; }
            if (destinationUrl.Length == 0) { return ""; }
            // The URL must start with http or https in any case. Anything else returns "".
            if (!destinationUrl.ToUpper().StartsWith("HTTPS"))
            {
                if (!destinationUrl.ToUpper().StartsWith("HTTP"))
                {
                    return "";
                }
            }
            // The client id and secret must be non-empty. scope may be empty or null; AppendFormat
            // writes null as an empty string.
            if (clientID == null) { return ""; }
            if (clientID.Length == 0) { return ""; }
            if (clientSecret == null) { return ""; }
            if (clientSecret.Length == 0) { return ""; }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(destinationUrl);

            //The sent payload is in request URL format (not JSON format)
            StringBuilder _request = new StringBuilder();
            _request.Append("grant_type=password");
            // Values are inserted as given. For example, id u, secret p, scope s and address A
            // give grant_type=password&username=u&password=p&scope=s&REQUESTIPADDRESS=A; followed
            // by the trailing semicolon.
            _request.AppendFormat("&username={0}&password={1}&scope={2}&REQUESTIPADDRESS={3}", clientID, clientSecret, scope, myIP());
            _request.Append(";");
            String requestString = _request.ToString();
            byte[] data = new ASCIIEncoding().GetBytes(requestString);

            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.ContentLength = data.Length;
            req.Method = "POST";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                Stream requestStream = req.GetRequestStream();
                requestStream.Write(data, 0, data.Length); //send request
                requestStream.Close();
            }
            catch (Exception e)
            {
                // Records the inner exception's text when there is one, otherwise the exception's
                // own, and gives no token.
                _lastdatapowertokenerror = (e.InnerException ?? e).ToString();
                return "";
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)req.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string _responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    response.Close();
                    char[] chars = new char[1];
                    chars[0] = (char)0x0A;
                    // The reply is read as lines: even-indexed lines are names, and the line after
                    // each is its value. For example, "access_token\nabc\nexpires_in\n3600"
                    // returns abc, but an ACCESS_TOKEN line at an odd index is never matched.
                    String[] parsed = _responseBody.Split(chars);
                    if (parsed.Length < 2)
                    {
                        // A body with no newline returns null rather than "". ws_processRKI_TWS
                        // treats both as no token.
                        return null;
                    }
                    for (int i = 0; i < parsed.Length - 1; i = i + 2)
                    {
                        if (parsed[i].ToUpper().Equals("ACCESS_TOKEN"))
                        {
                            return parsed[i + 1];
                        }
                    }
                    return "";
                }
            }
            catch (Exception e)
            {
                // Closing the error response releases its connection before the error text is
                // stored.
                WebException webEx = e as WebException;
                if (webEx != null && webEx.Response != null)
                {
                    webEx.Response.Close();
                }
                _lastdatapowertokenerror = (e.InnerException ?? e).ToString();
                return "";
            }
            // Reached only when GetResponse succeeded with a status other than 200.
            _lastdatapowertokenerror = "Rejected";
            return "";
        }

        /// <summary>
        /// getRKIToken
        /// </summary>
        /// <param name="destinationUrl"></param>
        /// <param name="token"></param>
        /// <param name="key"></param>
        /// <param name="application"></param>
        /// <param name="applicationProfile"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private static String getRKIToken(String destinationUrl, String token, String key, String application, String applicationProfile, int timeout)
        {
            // Mirror of getDataPowerToken's routing. useToken alone sends the call there, mapping
            // token, key, application and applicationProfile onto client id, secret, scope and
            // device id.
            if (useCSS == false && useToken == true)
            {
                return getDataPowerToken(destinationUrl, token, key, application, applicationProfile, timeout);
            }
            if (useCSS == true && useToken == true) { return ""; }
            if (useCSS == false && useToken == false) { return ""; }
            // Marks the raw-token path. postXMLData will then send Authorization without a Bearer
            // prefix and ask for application/xml.
            isRKIToken = true;
            if (destinationUrl == null) { return ""; }
            if (destinationUrl.Length == 0) { return ""; }
            if (!destinationUrl.ToUpper().StartsWith("HTTPS"))
            {
                if (!destinationUrl.ToUpper().StartsWith("HTTP"))
                {
                    return "";
                }
            }
            // All four credentials must be non-null and non-empty, or the call returns "" without
            // any request.
            if (token == null) { return ""; }
            if (token.Length == 0) { return ""; }
            if (key == null) { return ""; }
            if (key.Length == 0) { return ""; }
            if (application == null) { return ""; }
            if (application.Length == 0) { return ""; }
            if (applicationProfile == null) { return ""; }
            if (applicationProfile.Length == 0) { return ""; }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(destinationUrl);

            //The sent payload has no wrapper object
            StringBuilder _request = new StringBuilder();
            // Values are placed between quotes as given. For example, A, P, K and E give
            // {"application":"A","applicationProfile":"P","apiKey":"K","encryptionKey":"E"}.
            _request.Append("{\"application\":\"");
            _request.Append(application);
            _request.Append("\",\"applicationProfile\":\"");
            _request.Append(applicationProfile);
            _request.Append("\",\"apiKey\":\"");
            _request.Append(token);
            _request.Append("\",\"encryptionKey\":\"");
            _request.Append(key);
            _request.Append("\"}");

            String requestString = _request.ToString();
            byte[] data = new ASCIIEncoding().GetBytes(requestString);

            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.ContentLength = data.Length;
            req.Method = "POST";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                Stream requestStream = req.GetRequestStream();
                requestStream.Write(data, 0, data.Length); //send request
                requestStream.Close();
            }
            catch (WebException) { return ""; }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)req.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    String _responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    response.Close();
                    // The body goes through parseXML, which resets and refills the static x*
                    // fields. The value returned is the token argument itself, so on this path the
                    // Authorization header later carries the apiKey value.
                    parseXML(_responseBody);
                    return token;
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    ex.Response.Close();
                }
                // An error status closes its response and gives an empty token. ws_processRKI_TWS
                // turns that into DO_NO_VERIFICATION.
                return "";
            }
            return "";
        }

        /// <summary>  
        /// Cleans a given string of XML entities  
        /// </summary>  
        /// <param name="xmlString">The raw XML string</param>  
        /// <returns>The cleaned string</returns>  
        private static string cleanXML(string xmlString)
        {
            // Re-serializes the input through XmlReader and an indenting XmlWriter. Element names,
            // text, comments, and the declaration or processing instructions are copied.
            // Attributes, CDATA and whitespace nodes are not, and the writer's indentation
            // replaces the original layout.
            StringBuilder cleanXml = new StringBuilder();
            using (XmlReader reader = XmlReader.Create(new StringReader(xmlString)))
            {
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                using (var writer = XmlWriter.Create(cleanXml, settings))
                {
                    // Malformed input, such as an unescaped & in text, makes Read throw
                    // XmlException out of this method.
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            // A self-closing element produces no EndElement node, so it stays open
                            // until the next end tag closes it. In the receipts here,
                            // <PaymentInformation/> is last in its parent, so their structure is
                            // kept.
                            case XmlNodeType.Element:
                                writer.WriteStartElement(reader.Name);
                                break;
                            case XmlNodeType.Text:
                                // reader.Value is unescaped text and WriteString escapes it again,
                                // so &amp; in the input is still &amp; in the output.
                                writer.WriteString(reader.Value);
                                break;
                            case XmlNodeType.XmlDeclaration:
                            case XmlNodeType.ProcessingInstruction:
                                writer.WriteProcessingInstruction(reader.Name, reader.Value);
                                break;
                            case XmlNodeType.Comment:
                                writer.WriteComment(reader.Value);
                                break;
                            case XmlNodeType.EndElement:
                                // WriteFullEndElement always writes an explicit end tag, so even
                                // an empty element comes out as a start and end pair.
                                writer.WriteFullEndElement();
                                break;
                        }
                    }
                }
            }

            return cleanXml.ToString();
        }

        /*
         * rStreamError
         */
        private static String rStreamError(String message)
        {
            // This builds the same FAILURE receipt shape used by the worker, with the message as
            // failureMessageRKI. The message is escaped, so markup or ampersands inside it stay
            // text.
            StringBuilder xml = new StringBuilder();
            xml.AppendFormat("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>", new object[1]);
            xml.Append("<successfulRKI>");
            xml.Append("FAILURE");
            xml.Append("</successfulRKI><failureMessageRKI>");
            xml.Append(System.Security.SecurityElement.Escape(message));
            xml.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
            xml.Append("<PaymentInformation/></DeviceResponse>");
            return xml.ToString();
        }

        /// <summary>
        /// postXMLData
        /// </summary>
        /// <param name="destinationUrl"></param>
        /// <param name="requestXml"></param>
        /// <param name="timeout"></param>
        /// <param name="Authorization"></param>
        /// <returns></returns>
        private static String postXMLData(String destinationUrl, String requestXml, int timeout, String Authorization )
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(destinationUrl);
            byte[] bytes;
            // The XML is sent as ASCII, so any non-ASCII character in it becomes '?'.
            bytes = System.Text.Encoding.ASCII.GetBytes(requestXml);
            // isRKIToken, set by the last token call, decides the header: either the raw token
            // plus Accept application/xml, or "Bearer " plus the token. An empty Authorization
            // adds no header, but the value must be non-null because its Length is read.
            if (isRKIToken)
            {
                if (Authorization.Length > 0)
                {
                    req.Headers.Add("Authorization", Authorization);
                }
                req.Accept = "application/xml";
            }
            else
            {
                if (Authorization.Length > 0)
                {
                    req.Headers.Add("Authorization", "Bearer " + Authorization);
                }
            }

            String _responseBody = "";

            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = bytes.Length;
            req.Method = "POST";
            // Timeout is in milliseconds; a connectionTimeout of 2 arrives here as 2000.
            req.Timeout = timeout;

            try
            {
                Stream requestStream = req.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length); //send request
                requestStream.Close();
            }
            catch (WebException webEx)
            {
                // A transport failure comes back as a FAILURE receipt string rather than as an
                // exception.
                return rStreamError(webEx.Message);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)req.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    // The response is closed once read, so its connection is free for the next
                    // request.
                    response.Close();
                    // A 200 body without the <DeviceResponse> text is wrapped, escaped, as the
                    // failure message of a receipt. The caller gets receipt-shaped XML either way.
                    if (_responseBody.Contains("<DeviceResponse>"))
                    {
                        return _responseBody;
                    }
                    else
                    {
                        return rStreamError(_responseBody);
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    webEx.Response.Close();
                }
                return rStreamError(webEx.Message);
            }
            // Reached when GetResponse succeeds with a status other than 200. Callers treat null
            // as an empty or failed reply.
            return null;
        }

        /// <summary>
        /// Runs the remote key injection with the key server in a background worker.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static RETURN_CODE ws_processRKI_TWS(twsRecord record, String ip)
        {
            // Settings are copied into static fields that the token and post helpers read. Because
            // of this, they must be assigned before any of those helpers run. The kiosk location
            // and number go only into XML, so they are kept escaped.
            if (record == null)
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
            }
            kioskLocation = System.Security.SecurityElement.Escape(record.kioskLocation) ; 
            kioskNumber = System.Security.SecurityElement.Escape(record.kioskNumber) ;
            remoteKeyInjectionURL = record.remoteKeyInjectionURL ;
            connectionTimeout = record.connectionTimeout ;
            remoteKeyInjectionDiscoveryURL = record.remoteKeyInjectionDiscoveryURL ;
            useToken = record.useToken;
            useCSS = record.useCSS;
            token = record.token;
            key = record.key;
            application = record.application ;
            applicationProfile = record.applicationProfile;

            // A null or empty key server URL returns DO_NO_VERIFICATION before any token request
            // or device traffic.
            if (remoteKeyInjectionURL == null) {
                return RETURN_CODE.RETURN_CODE_DO_NO_VERIFICATION;
            }
            if (remoteKeyInjectionURL.Length < 1)
            {
                return RETURN_CODE.RETURN_CODE_DO_NO_VERIFICATION;
            }
            
            //Getting Token for RKI   
            String theToken = "";
            // With either flag set, a token is required. A null or empty result stops here with
            // DO_NO_VERIFICATION, and nothing is sent to the device.
            if (useToken == true || useCSS == true)
            {
                // tokenURL's result becomes the destination URL of the token request, and
                // connectionTimeout is turned into milliseconds for it.
                theToken = getRKIToken(tokenURL(remoteKeyInjectionDiscoveryURL), token, key, application, applicationProfile, connectionTimeout * 1000);
                if (theToken == null)
                {
                    return RETURN_CODE.RETURN_CODE_DO_NO_VERIFICATION;
                }
                if (theToken.Length < 1)
                {
                    return RETURN_CODE.RETURN_CODE_DO_NO_VERIFICATION;
                }
            }

            String url = remoteKeyInjectionURL;
            // In effect the URL must start with http in any case, since every https URL also
            // starts with http. It then has to parse as an absolute Uri.
            if (!url.ToUpper().StartsWith("HTTP"))
            {
                if (!url.ToUpper().StartsWith("HTTPS"))
                {
                    return RETURN_CODE.RETURN_CODE_BADPARAM_ERR;
                }
            }
            //Validate the URI
            Uri theURi = null;
            try
            {
                theURi = new Uri(url);
            }
            catch
            {
                return RETURN_CODE.RETURN_CODE_BADPARAM_ERR; //invalid URL
            }

            // Everything in DoWork runs on a worker thread, and this method returns DO_SUCCESS as
            // soon as the worker starts. The outcome exists only as the receipt passed to
            // IDT_Device.logXML. The worker reads the static settings and x* fields as it reaches
            // them, so a second call made while it runs changes what it sends.
            BackgroundWorker pluginbgWorker = new BackgroundWorker();
            pluginbgWorker.WorkerReportsProgress = true;
            pluginbgWorker.DoWork += delegate(object o, DoWorkEventArgs args)
            {
                // The comm object for ip is looked up once, and every rkiUpdate write is skipped
                // when it is null. rkiUpdate is set true while the exchange runs and false on
                // every return path below.
                IDTechSDK.IDTechComm _thecomm = IDTechSDK.IDTechComm.currentComm(ip);
                if (_thecomm != null) { _thecomm.rkiUpdate = true; }

                Common.pause(400);
                IDTechSDK.IDTechComm.forceResetUSBBus();

                Common.pause(400);

                if (_thecomm != null) { _thecomm.rkiUpdate = true; }
                
                //Receipt variables
                String _serialNumber = null;
                // Each device step below is tried once, then once more after a USB bus reset; only
                // the second result decides failure.
                RETURN_CODE returncode = IDT_Device.SharedController.config_getSerialNumber(ref _serialNumber, "");
                if (_thecomm != null) { _thecomm.rkiUpdate = true; }
                if(returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    //try one more:
                    IDTechComm.forceResetUSBBus();
                    if (_thecomm != null) { _thecomm.rkiUpdate = true; }
                    returncode = IDT_Device.SharedController.config_getSerialNumber(ref _serialNumber, "");
                    if (_thecomm != null) { _thecomm.rkiUpdate = true; }
                }
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    //TWS Receipt xml                                    
                    String _reason = "Configuration - Get Serial Number - return code: " + string.Format("0x{0:X2}", (UInt16)returncode) + " - " + errorCode.getErrorString(returncode);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    // cleanXML parses the receipt before it is logged, so the receipt text must be
                    // well-formed XML.
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    return;
                }
                if (_serialNumber == null)
                {
                    // A successful read that leaves the serial null is replaced by sixteen zeros,
                    // so the request still carries a SerialNumber.
                    _serialNumber = "0000000000000000";
                }

                byte[] _certificateCEK = null;
                Common.pause(400);

                //**************************************************Loading Encrypted Session Key*************************************************************
                returncode = IDTech_ws.ws_getCertificate(ref _certificateCEK);
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    //try one more:
                    returncode = IDTech_ws.ws_getCertificate(ref _certificateCEK);
                }
                // A null certificate after a success code also counts as failure, and it gets its
                // own message.
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS || _certificateCEK == null)
                {
                    String _reason = "JumpStart - Get Certificate - return code: " + string.Format("0x{0:X2}", (UInt16)returncode) + " - " + errorCode.getErrorString(returncode);
                    if (_certificateCEK == null)
                    {
                        _reason = "FAILURE - JumpStart - Certificate null";
                    }
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }
                //TWS Request xml
                StringBuilder theSB = new StringBuilder();
                theSB.Append("<PaymentRequest><Parameters>");
                // The first request includes kiosk elements only when the escaped settings are
                // non-empty. Later requests use the opposite test, on the server's xKioskNumber
                // and xKioskLocation.
                if (IDTech_ws.kioskNumber.Length > 0)
                {
                    theSB.Append("<KioskNumber>");
                    theSB.Append(IDTech_ws.kioskNumber);
                    theSB.Append("</KioskNumber>");
                }
                if (IDTech_ws.kioskLocation.Length > 0)
                {
                    theSB.Append("<KioskLocation>");
                    theSB.Append(IDTech_ws.kioskLocation);
                    theSB.Append("</KioskLocation>");
                }
                theSB.Append("<Method>RKI</Method>");
                theSB.Append("<AccountData></AccountData>");
                theSB.Append("<CertificateKEK>");
                // The device certificate is sent as hex under CertificateKEK, and the serial is
                // passed through Common.filterString.
                theSB.Append(Common.getHexStringFromBytes(_certificateCEK));
                theSB.Append("</CertificateKEK>");
                theSB.Append("<SerialNumber>");
                theSB.Append(Common.filterString(_serialNumber));
                theSB.Append("</SerialNumber>");
                theSB.Append("</Parameters>");
                theSB.Append("</PaymentRequest>");
                if (_thecomm != null) { _thecomm.rkiUpdate = true; }
                string responseString = "";
                String requestXml = IDTech_ws.cleanXML(theSB.ToString());
                // theToken is "" when neither flag is set, so no Authorization header is sent.
                responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);
                Common.pause(400);
                // A null from postXMLData becomes "" here, which the next check reports as a MAC
                // Error.
                if (responseString == null) { responseString = ""; }
                // A reply shorter than 2 characters is logged as "MAC Error.". A reply that starts
                // with the empty Message/html fragment is logged escaped, prefixed with
                // "FAILURE".
                if (responseString.Length < 2 || responseString.StartsWith("<Message></Message></html>"))
                {
                    if (responseString.Length < 2)
                    {
                        responseString = "MAC Error.";
                    }
                    String _reason = "FAILURE" + System.Security.SecurityElement.Escape(responseString);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }
                // parseXML first clears every x* field. Each check that follows sees only what
                // this reply contained.
                IDTech_ws.parseXML(responseString);
                // These checks only mark xTranCode and prefix xTextResponse. The worker stops here
                // only when the server's CmdStatus is FAILURE, and the prefixed text then appears
                // in that receipt's reason.
                if (IDTech_ws.xE_Cert.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "No CEK.  " + IDTech_ws.xTextResponse;
                }
                else if (IDTech_ws.xS_Cert.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "No CSK.  " + IDTech_ws.xTextResponse;
                }
                else if (IDTech_ws.xNonceH.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "No H_NONCE.  " + IDTech_ws.xTextResponse;
                }
                if (IDTech_ws.xCmdStatus.ToUpper().Equals("FAILURE"))
                {
                    // The reason is Stage, two spaces, "Command Receipt", two spaces, then
                    // TextResponse, escaped for XML. For example, Stage S1 and TextResponse bad
                    // give "S1  Command Receipt  bad".
                    String _reason = System.Security.SecurityElement.Escape(IDTech_ws.xStage + "  Command Receipt  " + IDTech_ws.xTextResponse);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }

                //Sending Encrypted Session Key
                Common.pause(400);
                // The server's E_Cert and S_Cert hex become the two certificate fields of
                // ws_sendCertificates.
                returncode = ws_sendCertificates(IDTechSDK.Common.getByteArray(IDTech_ws.xE_Cert), IDTechSDK.Common.getByteArray(IDTech_ws.xS_Cert));
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    //try one more:
                    returncode = ws_sendCertificates(IDTechSDK.Common.getByteArray(IDTech_ws.xE_Cert), IDTechSDK.Common.getByteArray(IDTech_ws.xS_Cert));
                }
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    // After a device failure, a bare RKI PaymentRequest is posted before logging,
                    // and its reply is not used. Kiosk elements are added only when the last
                    // server reply did not carry them.
                    theSB = new StringBuilder();
                    theSB.Append("<PaymentRequest><Parameters>");
                    if (IDTech_ws.xKioskNumber.Length == 0)
                    {
                        theSB.Append("<KioskNumber>");
                        theSB.Append(IDTech_ws.kioskNumber);
                        theSB.Append("</KioskNumber>");
                    }
                    if (IDTech_ws.xKioskLocation.Length == 0)
                    {
                        theSB.Append("<KioskLocation>");
                        theSB.Append(IDTech_ws.kioskLocation);
                        theSB.Append("</KioskLocation>");
                    }
                    theSB.Append("<Method>RKI</Method>");
                    theSB.Append("<AccountData></AccountData>");
                    theSB.Append("</Parameters>");
                    theSB.Append("</PaymentRequest>");
                    responseString = "";
                    requestXml = IDTech_ws.cleanXML(theSB.ToString());
                    responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);

                    String _reason = "JumpStart - Send Certificate - return code: " + string.Format("0x{0:X2}", (UInt16)returncode) + " - " + errorCode.getErrorString(returncode);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }

                //Initialize variables
                int keyRemains = 0;
                Byte[] _sign1 = null;
                Byte[] _nonceD = null;

                //Loading Key identifications
                Common.pause(400);
                // The server's NonceH goes to the device. On success, ws_keyRequest fills
                // keyRemains, _sign1 and _nonceD from the reply.
                returncode = ws_keyRequest(IDTechSDK.Common.getByteArray(IDTech_ws.xNonceH), ref keyRemains, ref _sign1, ref _nonceD);
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    //try one more;
                    returncode = ws_keyRequest(IDTechSDK.Common.getByteArray(IDTech_ws.xNonceH), ref keyRemains, ref _sign1, ref _nonceD);
                }
                // A key count of 0 counts as failure, just like a failed call or a null output.
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS || _sign1 == null || _nonceD == null || keyRemains == 0)
                {
                    theSB = new StringBuilder();
                    theSB.Append("<PaymentRequest><Parameters>");
                    if (IDTech_ws.xKioskNumber.Length == 0)
                    {
                        theSB.Append("<KioskNumber>");
                        theSB.Append(IDTech_ws.kioskNumber);
                        theSB.Append("</KioskNumber>");
                    }
                    if (IDTech_ws.xKioskLocation.Length == 0)
                    {
                        theSB.Append("<KioskLocation>");
                        theSB.Append(IDTech_ws.kioskLocation);
                        theSB.Append("</KioskLocation>");
                    }
                    theSB.Append("<Method>RKI</Method>");
                    theSB.Append("<AccountData></AccountData>");
                    theSB.Append("</Parameters>");
                    theSB.Append("</PaymentRequest>");
                    responseString = "";
                    requestXml = IDTech_ws.cleanXML(theSB.ToString());
                    responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);
                    String _reason = "JumpStart - Request - return code: " + string.Format("0x{0:X2}", (UInt16)returncode) + " - " + errorCode.getErrorString(returncode);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }

                //**************************************************Loading Keys*************************************************************
                //Send KEYS Encrypted and Signed
                theSB = new StringBuilder();
                theSB.Append("<PaymentRequest><Parameters>");

                if (IDTech_ws.xKioskNumber.Length == 0)
                {
                    theSB.Append("<KioskNumber>");
                    theSB.Append(IDTech_ws.kioskNumber);
                    theSB.Append("</KioskNumber>");
                }
                if (IDTech_ws.xKioskLocation.Length == 0)
                {
                    theSB.Append("<KioskLocation>");
                    theSB.Append(IDTech_ws.kioskLocation);
                    theSB.Append("</KioskLocation>");
                }
                theSB.Append("<Method>RKI</Method>");
                theSB.Append("<AccountData></AccountData>");
                // The device's sign1 is sent under the SIGN2 element, next to the key count and
                // the device nonce. All three are hex except NumKeys.
                theSB.Append("<SIGN2>");
                theSB.Append(Common.getHexStringFromBytes(_sign1));
                theSB.Append("</SIGN2>");
                theSB.Append("<NumKeys>");
                theSB.Append(keyRemains.ToString());
                theSB.Append("</NumKeys>");
                theSB.Append("<NONCE_DEVICE>");
                theSB.Append(Common.getHexStringFromBytes(_nonceD));
                theSB.Append("</NONCE_DEVICE>");
                theSB.Append("</Parameters>");
                theSB.Append("</PaymentRequest>");
                responseString = "";
                requestXml = IDTech_ws.cleanXML(theSB.ToString());
                responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);
                // Only a null reply or the empty Message fragment is caught here; any other text
                // goes on to parseXML.
                if (responseString == null || responseString.StartsWith("<Message></Message></html>"))
                {
                    String _reason = "FAILURE" + System.Security.SecurityElement.Escape(responseString);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }
                IDTech_ws.parseXML(responseString);
                // The required fields are checked in this order, and the first one absent sets the
                // message. Each needs at least 2 characters, except NumKeys, which needs at least
                // 1.
                if (IDTech_ws.xSign2.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "Unexpected response from host.  Sign2 not found.  " + IDTech_ws.xTextResponse;
                }
                else if (IDTech_ws.xSKT.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "Unexpected response from host.  SKT not found.  " + IDTech_ws.xTextResponse;
                }
                else if (IDTech_ws.xEKS.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "Unexpected response from host.  EKS not found.  " + IDTech_ws.xTextResponse;
                }
                else if (IDTech_ws.xNonceH.Length < 2)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "Unexpected response from host.  H_NONCE not found.  " + IDTech_ws.xTextResponse;
                }
                else if (IDTech_ws.xNumKeys.Length == 0)
                {
                    IDTech_ws.xTranCode = "FAILURE";
                    IDTech_ws.xTextResponse = "Unexpected response from host.  NumKeys not found  " + IDTech_ws.xTextResponse;
                }
                if (IDTech_ws.xCmdStatus.ToUpper().Equals("FAILURE"))
                {
                    String _reason = System.Security.SecurityElement.Escape(IDTech_ws.xStage + "  Command Receipt  " + IDTech_ws.xTextResponse);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }
                // Convert.ToInt32 throws on a NumKeys value that is not numeric. That exception
                // ends the worker without a receipt; RunWorkerCompleted clears rkiUpdate.
                returncode = ws_keyLoading(Convert.ToInt32(IDTech_ws.xNumKeys), true, IDTechSDK.Common.getByteArray(IDTech_ws.xSKT), IDTechSDK.Common.getByteArray(IDTech_ws.xEKS),
                                        IDTechSDK.Common.getByteArray(IDTech_ws.xNonceH), IDTechSDK.Common.getByteArray(IDTech_ws.xSign2));
                // A second attempt uses the same converted values from the static fields after a
                // bus reset.
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    //try one more
                    returncode = ws_keyLoading(Convert.ToInt32(IDTech_ws.xNumKeys), true, IDTechSDK.Common.getByteArray(IDTech_ws.xSKT), IDTechSDK.Common.getByteArray(IDTech_ws.xEKS),
                                        IDTechSDK.Common.getByteArray(IDTech_ws.xNonceH), IDTechSDK.Common.getByteArray(IDTech_ws.xSign2));
                }
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    theSB = new StringBuilder();
                    theSB.Append("<PaymentRequest><Parameters>");

                    if (IDTech_ws.xKioskNumber.Length == 0)
                    {
                        theSB.Append("<KioskNumber>");
                        theSB.Append(IDTech_ws.kioskNumber);
                        theSB.Append("</KioskNumber>");
                    }
                    if (IDTech_ws.xKioskLocation.Length == 0)
                    {
                        theSB.Append("<KioskLocation>");
                        theSB.Append(IDTech_ws.kioskLocation);
                        theSB.Append("</KioskLocation>");
                    }
                    theSB.Append("<Method>RKI</Method>");
                    theSB.Append("<AccountData></AccountData>");
                    theSB.Append("</Parameters>");
                    theSB.Append("</PaymentRequest>");
                    responseString = "";
                    requestXml = IDTech_ws.cleanXML(theSB.ToString());
                    responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);

                    String _reason = "JumpStart - Loading Keys - return code: " + string.Format("0x{0:X2}", (UInt16)returncode) + " - " + errorCode.getErrorString(returncode);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }

                //Variables
                Byte[] _KVS = null;
                Byte[] _sign3 = null;
                // Reset so that a value left over from ws_keyRequest cannot pass the null check if
                // ws_verifyKeys fails before setting its outputs.
                _nonceD = null;

                //Verify KEYS Encrypted and Signed
                returncode = ws_verifyKeys(IDTechSDK.Common.getByteArray(IDTech_ws.xNonceH), ref _KVS, ref _nonceD, ref _sign3);
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    //try one more;
                    returncode = ws_verifyKeys(IDTechSDK.Common.getByteArray(IDTech_ws.xNonceH), ref _KVS, ref _nonceD, ref _sign3);
                }
                // Any null output also counts as failure, even when the return code is success.
                if (returncode != RETURN_CODE.RETURN_CODE_DO_SUCCESS || _sign3 == null || _nonceD == null || _KVS == null)
                {
                    theSB = new StringBuilder();
                    theSB.Append("<PaymentRequest><Parameters>");
                    if (IDTech_ws.xKioskNumber.Length == 0)
                    {
                        theSB.Append("<KioskNumber>");
                        theSB.Append(IDTech_ws.kioskNumber);
                        theSB.Append("</KioskNumber>");
                    }
                    if (IDTech_ws.xKioskLocation.Length == 0)
                    {
                        theSB.Append("<KioskLocation>");
                        theSB.Append(IDTech_ws.kioskLocation);
                        theSB.Append("</KioskLocation>");
                    }
                    theSB.Append("<Method>RKI</Method>");
                    theSB.Append("<AccountData></AccountData>");
                    theSB.Append("</Parameters>");
                    theSB.Append("</PaymentRequest>");
                    responseString = "";
                    requestXml = IDTech_ws.cleanXML(theSB.ToString());
                    responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);
                    String _reason = "JumpStart - Request - return code: " + string.Format("0x{0:X2}", (UInt16)returncode) + " - " + errorCode.getErrorString(returncode);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }

                // Reached only after the keys were loaded and verified on the device.
                theSB = new StringBuilder();
                theSB.Append("<PaymentRequest><Parameters>");
                if (IDTech_ws.xKioskNumber.Length == 0)
                {
                    theSB.Append("<KioskNumber>");
                    theSB.Append(IDTech_ws.kioskNumber);
                    theSB.Append("</KioskNumber>");
                }
                if (IDTech_ws.xKioskLocation.Length == 0)
                {
                    theSB.Append("<KioskLocation>");
                    theSB.Append(IDTech_ws.kioskLocation);
                    theSB.Append("</KioskLocation>");
                }
                theSB.Append("<Method>RKI</Method>");
                theSB.Append("<AccountData></AccountData>");
                // The final request carries the device's sign3, KVS and nonce as hex.
                theSB.Append("<SIGN3>");
                theSB.Append(Common.getHexStringFromBytes(_sign3));
                theSB.Append("</SIGN3>");
                theSB.Append("<KVS>");
                theSB.Append(Common.getHexStringFromBytes(_KVS));
                theSB.Append("</KVS>");
                theSB.Append("<NONCE_DEVICE>");
                theSB.Append(Common.getHexStringFromBytes(_nonceD));
                theSB.Append("</NONCE_DEVICE>");
                theSB.Append("</Parameters>");
                theSB.Append("</PaymentRequest>");
                responseString = "";
                requestXml = IDTech_ws.cleanXML(theSB.ToString());
                responseString = IDTech_ws.postXMLData(url, requestXml, IDTech_ws.connectionTimeout * 1000, theToken);
                if (responseString == null || responseString.StartsWith("<Message></Message></html>"))
                {
                    String _reason = "FAILURE" + System.Security.SecurityElement.Escape(responseString);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }
                //Parse Response from server
                IDTech_ws.parseXML(responseString);
                // A CmdStatus other than FAILURE, including an empty one, is treated as success.
                if (IDTech_ws.xCmdStatus.ToUpper().Equals("FAILURE"))
                {
                    String _reason = System.Security.SecurityElement.Escape(IDTech_ws.xStage + "  Command Receipt  " + IDTech_ws.xTextResponse);
                    StringBuilder _strmethodreceipt = new StringBuilder();
                    _strmethodreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                    _strmethodreceipt.Append("<successfulRKI>");
                    _strmethodreceipt.Append("FAILURE");
                    _strmethodreceipt.Append("</successfulRKI><failureMessageRKI>");
                    _strmethodreceipt.Append(_reason);
                    _strmethodreceipt.Append("</failureMessageRKI><UnitInformation><modelName>SPplus</modelName> <SerialNumber>SN01234</SerialNumber></UnitInformation>");
                    _strmethodreceipt.Append("<PaymentInformation/></DeviceResponse>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(_strmethodreceipt.ToString()));
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                    return;
                }

                //TWS Receipt xml
                StringBuilder _strsuccessreceipt = new StringBuilder();
                // The success receipt has an empty failureMessageRKI and a UnitInformation holding
                // only the kiosk elements.
                _strsuccessreceipt.Append("<DeviceResponse><Field_39_Response_Code>R001</Field_39_Response_Code>");
                _strsuccessreceipt.Append("<successfulRKI>");
                _strsuccessreceipt.Append("SUCCESS");
                _strsuccessreceipt.Append("</successfulRKI><failureMessageRKI>");
                _strsuccessreceipt.Append("</failureMessageRKI>");
                _strsuccessreceipt.Append("<UnitInformation>");
                // When the server's last reply had a KioskNumber, an empty element is inserted
                // right after <UnitInformation> instead of the local value. With both server
                // values present, the result reads
                // <UnitInformation><KioskLocation></KioskLocation><KioskNumber></KioskNumber></UnitInformation>,
                // because the location replace runs second.
                if (IDTech_ws.xKioskNumber.Length == 0)
                {
                    _strsuccessreceipt.Append("<KioskNumber>");
                    _strsuccessreceipt.Append(IDTech_ws.kioskNumber);
                    _strsuccessreceipt.Append("</KioskNumber>");
                }
                else
                {
                    _strsuccessreceipt = _strsuccessreceipt.Replace("<UnitInformation>", "<UnitInformation><KioskNumber></KioskNumber>");
                }
                if (IDTech_ws.xKioskLocation.Length == 0)
                {
                    _strsuccessreceipt.Append("<KioskLocation>");
                    _strsuccessreceipt.Append(IDTech_ws.kioskLocation);
                    _strsuccessreceipt.Append("</KioskLocation>");
                }
                else
                {
                    _strsuccessreceipt = _strsuccessreceipt.Replace("<UnitInformation>", "<UnitInformation><KioskLocation></KioskLocation>");
                }
                _strsuccessreceipt.Append("</UnitInformation>");
                _strsuccessreceipt.Append("<PaymentInformation/></DeviceResponse>");
                //Log the receipt xml
                IDT_Device.logXML(IDTech_ws.cleanXML(_strsuccessreceipt.ToString()));
                if (_thecomm != null) { _thecomm.rkiUpdate = false; }
            };
            pluginbgWorker.ProgressChanged += delegate(object o, ProgressChangedEventArgs args)
            {
            };
            pluginbgWorker.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs args)
            {
                // An exception that ended the worker leaves no receipt, but rkiUpdate is cleared.
                if (args.Error != null)
                {
                    IDTechSDK.IDTechComm _thecomm = IDTechSDK.IDTechComm.currentComm(ip);
                    if (_thecomm != null) { _thecomm.rkiUpdate = false; }
                }
            };
            // RunWorkerAsync starts DoWork on a thread-pool thread, and the return below does not
            // wait for it.
            pluginbgWorker.RunWorkerAsync();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
        
        /// <summary>
        /// parseXML
        /// </summary>
        /// <param name="xmlRequest"></param>
        private static void parseXML(String xmlRequest)
        {
            // All fields are reset, including the two flags, before the reader starts.
            xSource = "";
            xAmount = "";
            xPAN = "";
            xExp = "";
            xTrack2 = "";
            xKSN = "";
            xTranCode = "";
            xMethod = "";
            xCardBrand = "";
            xInvoice = "";
            xMaskedPan = "";
            xMaskedTrack = "";
            xPANError = false;
            xAcctError = false;
            xMerchantName = "";
            xKioskLocation = "";
            xKioskNumber = "";
            xSimulate = "";
            xStage = "";
            xE_Cert = "";
            xS_Cert = "";
            xNonceH = "";
            xSign2 = "";
            xSKT = "";
            xEKS = "";
            xTextResponse = "";
            xNumKeys = "";
            xUseToken = "";
            xCmdStatus = "";
            xFile = "";
           
            // state remembers the last recognized element that was opened. The next text node
            // anywhere is stored in that element's field and resets state to 0.
            int state = 0;
            // Malformed XML makes Read throw XmlException, and that exception is not caught in
            // this method.
            using (XmlReader xmlRequestReader = XmlReader.Create(new StringReader(xmlRequest))) 
            {
                while (xmlRequestReader.Read())
                {
                    switch (xmlRequestReader.NodeType)
                    {
                        case XmlNodeType.Element:  
                            // Names are compared in upper case and include any prefix, so <stage>
                            // and <STAGE> both match but <ns:Stage> does not.
                            if (xmlRequestReader.Name.ToUpper().Equals("SOURCE"))
                            {
                                state = 1;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("AMOUNT"))
                            {
                                state = 2;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("PAN"))
                            {
                                state = 3;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("EXPIRATIONDATE"))
                            {
                                state = 4;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("TRACK2"))
                            {
                                state = 5;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("KSN"))
                            {
                                state = 6;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("TRANCODE"))
                            {
                                state = 7;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("METHOD"))
                            {
                                state = 8;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("INVOICE"))
                            {
                                state = 9;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("MASKEDPAN"))
                            {
                                state = 10;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("MASKEDTRACK"))
                            {
                                state = 11;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("MERCHANTNAME"))
                            {
                                state = 12;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("KIOSKLOCATION"))
                            {
                                state = 13;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("KIOSKNUMBER"))
                            {
                                state = 14;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("SIMULATE"))
                            {
                                state = 15;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("STAGE"))
                            {
                                state = 16;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("E_CERT"))
                            {
                                state = 17;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("S_CERT"))
                            {
                                state = 18;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("NONCEH"))
                            {
                                state = 19;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("SIGN2"))
                            {
                                state = 20;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("SKT"))
                            {
                                state = 21;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("EKS"))
                            {
                                state = 22;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("TEXTRESPONSE"))
                            {
                                state = 23;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("NUMKEYS"))
                            {
                                state = 24;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("USETOKEN"))
                            {
                                state = 25;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("CMDSTATUS"))
                            {
                                state = 26;
                            }
                            if (xmlRequestReader.Name.ToUpper().Equals("FILE"))
                            {
                                state = 27;
                            }

                            // An element with no text leaves state set, so the text of a following
                            // unrecognized element lands in the earlier field. For example,
                            // <Stage></Stage><Other>x</Other> sets xStage to x.
                            break;
                       
                        // Only Text nodes are read, so a value written as CDATA is not captured. A
                        // repeated element overwrites the earlier value.
                        case XmlNodeType.Text: 
                            switch (state)
                            {
                                case 1:
                                    state = 0;
                                    xSource = xmlRequestReader.Value;
                                    break;
                                case 2:
                                    state = 0;
                                    xAmount = xmlRequestReader.Value;
                                    break;
                                case 3:
                                    state = 0;
                                    xPAN = xmlRequestReader.Value;
                                    break;
                                case 4:
                                    state = 0;
                                    xExp = xmlRequestReader.Value;
                                    break;
                                case 5:
                                    state = 0;
                                    xTrack2 = xmlRequestReader.Value;
                                    break;
                                case 6:
                                    state = 0;
                                    xKSN = xmlRequestReader.Value;
                                    break;
                                case 7:
                                    state = 0;
                                    xTranCode = xmlRequestReader.Value;
                                    break;
                                case 8:
                                    state = 0;
                                    xMethod = xmlRequestReader.Value;
                                    break;
                                case 9:
                                    state = 0;
                                    xInvoice = xmlRequestReader.Value;
                                    break;
                                case 10:
                                    state = 0;
                                    xMaskedPan = xmlRequestReader.Value;
                                    break;
                                case 11:
                                    state = 0;
                                    xMaskedTrack = xmlRequestReader.Value;
                                    break;
                                case 12:
                                    state = 0;
                                    xMerchantName = xmlRequestReader.Value;
                                    break;
                                case 13:
                                    state = 0;
                                    xKioskLocation = xmlRequestReader.Value;
                                    break;
                                case 14:
                                    state = 0;
                                    xKioskNumber = xmlRequestReader.Value;
                                    break;
                                case 15:
                                    state = 0;
                                    xSimulate = xmlRequestReader.Value;
                                    break;
                                case 16:
                                    state = 0;
                                    xStage = xmlRequestReader.Value;
                                    break;
                                case 17:
                                    state = 0;
                                    xE_Cert = xmlRequestReader.Value;
                                    break;
                                case 18:
                                    state = 0;
                                    xS_Cert = xmlRequestReader.Value;
                                    break;
                                case 19:
                                    state = 0;
                                    xNonceH = xmlRequestReader.Value;
                                    break;
                                case 20:
                                    state = 0;
                                    xSign2 = xmlRequestReader.Value;
                                    break;
                                case 21:
                                    state = 0;
                                    xSKT = xmlRequestReader.Value;
                                    break;
                                case 22:
                                    state = 0;
                                    xEKS = xmlRequestReader.Value;
                                    break;
                                case 23:
                                    state = 0;
                                    xTextResponse = xmlRequestReader.Value;
                                    break;
                                case 24:
                                    state = 0;
                                    xNumKeys = xmlRequestReader.Value;
                                    break;
                                case 25:
                                    state = 0;
                                    xUseToken = xmlRequestReader.Value;
                                    break;
                                case 26:
                                    state = 0;
                                    xCmdStatus = xmlRequestReader.Value;
                                    break;
                                case 27:
                                    state = 0;
                                    xFile = xmlRequestReader.Value;
                                    break;
                                case 28:
                                    state = 0;
                                    token = xmlRequestReader.Value;
                                    break;
                            }
                            break;
                        case XmlNodeType.Whitespace:

                            break;
                        case XmlNodeType.EndElement: 

                            break;
                    }
                }
            }

        }

        #endregion
    }

}
