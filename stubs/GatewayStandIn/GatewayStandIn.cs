// Stands in for the two payment gateways that the core (001) calls over SOAP, and for the card
// processor behind them: the MPPG v3 service (IMPPGv3Service, called by MPPGHelper) and the
// DecryptAndForward v2 service (IDecryptAndForward, called by DecryptForwardHelper). It hosts the
// project's own contracts (001_MAGNEFLEXCore/src/MPPGV3WS, DecryptAndForwardV2WS, compiled in) with
// WCF BasicHttpBinding on 127.0.0.1 and computes every answer from the request:
// - the credentials must equal the ones it was started with; otherwise MPPG answers the item with an
//   MPPGv3WSFault (code 401) and DecryptAndForward throws FaultException<DecryptForwardFaultException>;
// - an amount whose cents are 05 (12.05) is declined with status 05, any other amount is approved
//   with status 00;
// - every item gets a new MagTranID and transaction id, an auth code derived from them, and a card id
//   and token derived from the card data (Track2, or the EMV data);
// - EMV answers carry issuer authentication data in the form of a tag-91 value: an 8-byte cryptogram
//   computed from the transaction, then the 2-byte response code 3030 (approved) or 3035 (declined);
// - ProcessReferenceID looks up the approved transaction it issued by MagTranID or transaction id,
//   ProcessToken the token it issued; an unknown one is declined (status 05), and so is a sale
//   without card data;
// - DecryptAndForward reads the payload that DecryptForwardHelper filled from 001's templates
//   (DecryptAndForward/*.xml: Amount in minor units, ReferenceTransactionID for follow-ups) and answers
//   <Response><Status/><Message/><TransactionID/><AuthCode/><Amount/>[<IssuerAuthenticationData/>]</Response>,
//   the paths of the field map in MAGNEFLEX.settings.config.
// Both fronts share one ledger, as they would share one processor.
// Usage: GatewayStandIn.exe [--mppg-port=9101] [--df-port=9102] [--mppg-username=magneflex]
//   [--mppg-customercode=1000] [--mppg-password=magneflex] [--df-username=magneflex]
//   [--df-customercode=1000] [--df-password=magneflex]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using MPPG = MAGNEFLEX.Core.MPPGV3WS;
using DF = MAGNEFLEX.Core.DecryptAndForwardV2WS;

namespace GatewayStandIn
{
    public class Program
    {
        public static void Main(string[] lpArgs)
        {
            Dictionary<string, string> lpOptions = new Dictionary<string, string>
            {
                { "mppg-port", "9101" }, { "df-port", "9102" },
                { "mppg-username", "magneflex" }, { "mppg-customercode", "1000" }, { "mppg-password", "magneflex" },
                { "df-username", "magneflex" }, { "df-customercode", "1000" }, { "df-password", "magneflex" },
            };
            foreach (string lpArg in lpArgs)
            {
                string[] lpPair = lpArg.TrimStart('-').Split(new[] { '=' }, 2);
                if (lpPair.Length != 2 || !lpOptions.ContainsKey(lpPair[0]))
                {
                    Console.Error.WriteLine("unknown option " + lpArg);
                    Environment.Exit(2);
                }
                lpOptions[lpPair[0]] = lpPair[1];
            }
            StandIn lpStandIn = new StandIn(int.Parse(lpOptions["mppg-port"]), int.Parse(lpOptions["df-port"]),
                new Credentials(lpOptions["mppg-customercode"], lpOptions["mppg-username"], lpOptions["mppg-password"]),
                new Credentials(lpOptions["df-customercode"], lpOptions["df-username"], lpOptions["df-password"]));
            Console.WriteLine("MPPG v3:            " + lpStandIn.MPPGAddress);
            Console.WriteLine("DecryptAndForward:  " + lpStandIn.DFAddress);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>Opens both services; Dispose closes them.</summary>
    public sealed class StandIn : IDisposable
    {
        ServiceHost m_MPPGHost;
        ServiceHost m_DFHost;
        public readonly Uri MPPGAddress;
        public readonly Uri DFAddress;

        public StandIn(int lpMPPGPort, int lpDFPort, Credentials lpMPPGCredentials, Credentials lpDFCredentials)
        {
            Ledger lpLedger = new Ledger();
            // Exact keeps the listener on 127.0.0.1 (the default, StrongWildcard, listens on every address).
            BasicHttpBinding lpBinding = new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact };
            MPPGAddress = new Uri("http://127.0.0.1:" + lpMPPGPort + "/MPPGv3Service.svc");
            DFAddress = new Uri("http://127.0.0.1:" + lpDFPort + "/DecryptAndForward.svc");
            m_MPPGHost = new ServiceHost(new MPPGService(lpLedger, lpMPPGCredentials), MPPGAddress);
            m_MPPGHost.AddServiceEndpoint(typeof(MPPG.IMPPGv3Service), lpBinding, "");
            m_MPPGHost.Open();
            m_DFHost = new ServiceHost(new DFService(lpLedger, lpDFCredentials), DFAddress);
            m_DFHost.AddServiceEndpoint(typeof(DF.IDecryptAndForward), lpBinding, "");
            m_DFHost.Open();
        }

        public void Dispose()
        {
            m_MPPGHost.Close();
            m_DFHost.Close();
        }
    }

    public class Credentials
    {
        readonly string m_CustomerCode, m_UserName, m_Password;

        public Credentials(string lpCustomerCode, string lpUserName, string lpPassword)
        {
            m_CustomerCode = lpCustomerCode;
            m_UserName = lpUserName;
            m_Password = lpPassword;
        }

        public bool Match(string lpCustomerCode, string lpUserName, string lpPassword)
        {
            return lpCustomerCode == m_CustomerCode && lpUserName == m_UserName && lpPassword == m_Password;
        }
    }

    /// <summary>The processor's answer to one item.</summary>
    class Result
    {
        public string MagTranID = Guid.NewGuid().ToString();
        public string TransactionID;
        public string Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        public bool Approved;
        public string Status;
        public string Message;
        public string AuthCode;
        public decimal? Amount;
        public string CardID;
        public string Token;
    }

    /// <summary>Decides each transaction and remembers the approved ones and the tokens it issued.</summary>
    class Ledger
    {
        readonly Dictionary<string, Result> m_Transactions = new Dictionary<string, Result>();
        readonly Dictionary<string, string> m_Tokens = new Dictionary<string, string>();
        int m_LastTransactionID = 100000;

        static string Hash(string lpText)
        {
            using (SHA1 lpSHA1 = SHA1.Create())
            {
                return BitConverter.ToString(lpSHA1.ComputeHash(Encoding.UTF8.GetBytes(lpText ?? ""))).Replace("-", "");
            }
        }

        /// <summary>The value of tag 91 for an EMV answer: an 8-byte cryptogram from the transaction, then
        /// the response code (3030 approved, 3035 declined). The cryptogram's first byte is a one-byte
        /// tag and its second a length past the end, so the value never reads as a TLV list.</summary>
        public static string IssuerAuthenticationData(Result lpResult)
        {
            string lpHash = Hash(lpResult.MagTranID + lpResult.TransactionID);
            byte[] lpCryptogram = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                lpCryptogram[i] = Convert.ToByte(lpHash.Substring(i * 2, 2), 16);
            }
            lpCryptogram[0] &= 0xFE;
            lpCryptogram[1] |= 0x40;
            return BitConverter.ToString(lpCryptogram).Replace("-", "") + (lpResult.Approved ? "3030" : "3035");
        }

        /// <summary>A sale with card data: card id and token come from the card data.</summary>
        public Result Sale(string lpCardData, decimal? lpAmount)
        {
            if (String.IsNullOrEmpty(lpCardData))
            {
                return Decline(lpAmount, "DECLINED: no card data");
            }
            string lpCardID = Hash(lpCardData).Substring(0, 16);
            return Decide(lpAmount, lpCardID, "TKN" + Hash("token:" + lpCardData).Substring(0, 16));
        }

        /// <summary>A follow-up on an earlier approved transaction (MagTranID or transaction id).</summary>
        public Result Reference(string lpReferenceID, decimal? lpAmount)
        {
            Result lpOriginal;
            lock (m_Transactions)
            {
                m_Transactions.TryGetValue(lpReferenceID ?? "", out lpOriginal);
            }
            if (lpOriginal == null)
            {
                return Decline(lpAmount, "DECLINED: unknown reference " + lpReferenceID);
            }
            return Decide(lpAmount ?? lpOriginal.Amount, lpOriginal.CardID, lpOriginal.Token);
        }

        /// <summary>A transaction on a token issued earlier.</summary>
        public Result Token(string lpToken, decimal? lpAmount)
        {
            string lpCardID;
            lock (m_Transactions)
            {
                m_Tokens.TryGetValue(lpToken ?? "", out lpCardID);
            }
            if (lpCardID == null)
            {
                return Decline(lpAmount, "DECLINED: unknown token");
            }
            return Decide(lpAmount, lpCardID, lpToken);
        }

        Result Decline(decimal? lpAmount, string lpMessage)
        {
            lock (m_Transactions)
            {
                return new Result { TransactionID = (++m_LastTransactionID).ToString(), Status = "05", Message = lpMessage, Amount = lpAmount };
            }
        }

        /// <summary>The rule: cents of 05 decline, anything else approves.</summary>
        Result Decide(decimal? lpAmount, string lpCardID, string lpToken)
        {
            long lpCents = (long)Math.Round((lpAmount ?? 0) * 100);
            if (lpCents % 100 == 5)
            {
                Result lpDeclined = Decline(lpAmount, "DECLINED");
                lpDeclined.CardID = lpCardID;
                return lpDeclined;
            }
            lock (m_Transactions)
            {
                Result lpResult = new Result { TransactionID = (++m_LastTransactionID).ToString(), Approved = true, Status = "00", Message = "APPROVED", Amount = lpAmount, CardID = lpCardID, Token = lpToken };
                lpResult.AuthCode = Hash(lpResult.MagTranID + lpResult.TransactionID + lpCents).Substring(0, 6);
                m_Transactions[lpResult.MagTranID] = lpResult;
                m_Transactions[lpResult.TransactionID] = lpResult;
                m_Tokens[lpToken] = lpCardID;
                return lpResult;
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class MPPGService : MPPG.IMPPGv3Service
    {
        readonly Ledger m_Ledger;
        readonly Credentials m_Credentials;

        public MPPGService(Ledger lpLedger, Credentials lpCredentials)
        {
            m_Ledger = lpLedger;
            m_Credentials = lpCredentials;
        }

        /// <summary>Null when the credentials match, else the fault that answers the item.</summary>
        MPPG.MPPGv3WSFault Check(MPPG.Authentication lpAuthentication, string lpCustomerTransactionID)
        {
            if (lpAuthentication != null && m_Credentials.Match(lpAuthentication.CustomerCode, lpAuthentication.Username, lpAuthentication.Password))
            {
                return null;
            }
            return new MPPG.MPPGv3WSFault { FaultCode = "401", FaultReason = "Invalid credentials", MagTranID = Guid.NewGuid().ToString(), CustomerTransactionID = lpCustomerTransactionID };
        }

        static MPPG.TransactionOutput Output(Result lpResult)
        {
            return new MPPG.TransactionOutput
            {
                TransactionID = lpResult.TransactionID,
                TransactionStatus = lpResult.Status,
                TransactionMessage = lpResult.Message,
                IsTransactionApproved = lpResult.Approved,
                AuthCode = lpResult.AuthCode,
                AuthorizedAmount = lpResult.Approved ? lpResult.Amount : 0,
                Token = lpResult.Token,
            };
        }

        public MPPG.ProcessCardSwipeResponse[] ProcessCardSwipe(MPPG.ProcessCardSwipeRequest[] lpRequests)
        {
            return Array.ConvertAll(lpRequests, lpRequest =>
            {
                MPPG.MPPGv3WSFault lpFault = Check(lpRequest.Authentication, lpRequest.CustomerTransactionID);
                if (lpFault != null)
                {
                    return new MPPG.ProcessCardSwipeResponse { MPPGv3WSFault = lpFault };
                }
                Result lpResult = m_Ledger.Sale(lpRequest.CardSwipeInput.EncryptedCardSwipe.Track2, lpRequest.TransactionInput.Amount);
                return new MPPG.ProcessCardSwipeResponse
                {
                    CustomerTransactionID = lpRequest.CustomerTransactionID,
                    MagTranID = lpResult.MagTranID,
                    TransactionUTCTimestamp = lpResult.Timestamp,
                    TransactionOutput = Output(lpResult),
                    CardSwipeOutput = new MPPG.CardSwipeOutput { CardID = lpResult.CardID },
                };
            });
        }

        public MPPG.ProcessEMVSREDResponse[] ProcessEMVSRED(MPPG.ProcessEMVSREDRequest[] lpRequests)
        {
            return Array.ConvertAll(lpRequests, lpRequest =>
            {
                MPPG.MPPGv3WSFault lpFault = Check(lpRequest.Authentication, lpRequest.CustomerTransactionID);
                if (lpFault != null)
                {
                    return new MPPG.ProcessEMVSREDResponse { MPPGv3WSFault = lpFault };
                }
                Result lpResult = m_Ledger.Sale(lpRequest.EMVSREDInput.EMVSREDData, lpRequest.TransactionInput.Amount);
                MPPG.TransactionOutput lpOutput = Output(lpResult);
                lpOutput.IssuerAuthenticationData = Ledger.IssuerAuthenticationData(lpResult);
                return new MPPG.ProcessEMVSREDResponse
                {
                    CustomerTransactionID = lpRequest.CustomerTransactionID,
                    MagTranID = lpResult.MagTranID,
                    TransactionUTCTimestamp = lpResult.Timestamp,
                    TransactionOutput = lpOutput,
                    EMVSREDOutput = new MPPG.EMVSREDOutput { CardID = lpResult.CardID },
                };
            });
        }

        public MPPG.ProcessReferenceIDResponse[] ProcessReferenceID(MPPG.ProcessReferenceIDRequest[] lpRequests)
        {
            return Array.ConvertAll(lpRequests, lpRequest =>
            {
                MPPG.MPPGv3WSFault lpFault = Check(lpRequest.Authentication, lpRequest.CustomerTransactionID);
                if (lpFault != null)
                {
                    return new MPPG.ProcessReferenceIDResponse { MPPGv3WSFault = lpFault };
                }
                Result lpResult = m_Ledger.Reference(lpRequest.TransactionInput.ReferenceTransactionID, lpRequest.TransactionInput.Amount);
                return new MPPG.ProcessReferenceIDResponse
                {
                    CustomerTransactionID = lpRequest.CustomerTransactionID,
                    MagTranID = lpResult.MagTranID,
                    TransactionUTCTimestamp = lpResult.Timestamp,
                    TransactionOutput = Output(lpResult),
                };
            });
        }

        public MPPG.ProcessTokenResponse[] ProcessToken(MPPG.ProcessTokenRequest[] lpRequests)
        {
            return Array.ConvertAll(lpRequests, lpRequest =>
            {
                MPPG.MPPGv3WSFault lpFault = Check(lpRequest.Authentication, lpRequest.CustomerTransactionID);
                if (lpFault != null)
                {
                    return new MPPG.ProcessTokenResponse { MPPGv3WSFault = lpFault };
                }
                Result lpResult = m_Ledger.Token(lpRequest.Token, lpRequest.TransactionInput.Amount);
                return new MPPG.ProcessTokenResponse
                {
                    CustomerTransactionID = lpRequest.CustomerTransactionID,
                    MagTranID = lpResult.MagTranID,
                    TransactionUTCTimestamp = lpResult.Timestamp,
                    TransactionOutput = Output(lpResult),
                };
            });
        }

        public MPPG.ProcessManualEntryResponse[] ProcessManualEntry(MPPG.ProcessManualEntryRequest[] lpRequests)
        {
            // MPPGHelper sends manual cards through ProcessCardSwipe; nothing calls this operation.
            throw new NotSupportedException("ProcessManualEntry");
        }

        // The Task-based twins share their sync operation's Action; WCF dispatches to the sync method.
        public Task<MPPG.ProcessCardSwipeResponse[]> ProcessCardSwipeAsync(MPPG.ProcessCardSwipeRequest[] lpRequests) { return Task.FromResult(ProcessCardSwipe(lpRequests)); }
        public Task<MPPG.ProcessEMVSREDResponse[]> ProcessEMVSREDAsync(MPPG.ProcessEMVSREDRequest[] lpRequests) { return Task.FromResult(ProcessEMVSRED(lpRequests)); }
        public Task<MPPG.ProcessReferenceIDResponse[]> ProcessReferenceIDAsync(MPPG.ProcessReferenceIDRequest[] lpRequests) { return Task.FromResult(ProcessReferenceID(lpRequests)); }
        public Task<MPPG.ProcessManualEntryResponse[]> ProcessManualEntryAsync(MPPG.ProcessManualEntryRequest[] lpRequests) { return Task.FromResult(ProcessManualEntry(lpRequests)); }
        public Task<MPPG.ProcessTokenResponse[]> ProcessTokenAsync(MPPG.ProcessTokenRequest[] lpRequests) { return Task.FromResult(ProcessToken(lpRequests)); }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class DFService : DF.IDecryptAndForward
    {
        readonly Ledger m_Ledger;
        readonly Credentials m_Credentials;

        public DFService(Ledger lpLedger, Credentials lpCredentials)
        {
            m_Ledger = lpLedger;
            m_Credentials = lpCredentials;
        }

        /// <summary>Checks the request, reads the payload and decides: a payload with a
        /// ReferenceTransactionID is a follow-up, any other a sale on the card data.</summary>
        Result Process(DF.Authentication lpAuthentication, DF.PayloadInfo lpPayloadInfo, string lpCardData)
        {
            if (lpAuthentication == null || !m_Credentials.Match(lpAuthentication.CustomerCode, lpAuthentication.Username, lpAuthentication.Password))
            {
                throw new FaultException<DF.DecryptForwardFaultException>(new DF.DecryptForwardFaultException(), "Invalid credentials");
            }
            if (lpPayloadInfo == null || string.IsNullOrEmpty(lpPayloadInfo.Uri) || string.IsNullOrEmpty(lpPayloadInfo.Payload))
            {
                throw new FaultException<DF.DecryptForwardFaultException>(new DF.DecryptForwardFaultException(), "No processor URL or payload");
            }
            XmlDocument lpPayload = new XmlDocument { XmlResolver = null };
            lpPayload.LoadXml(lpPayloadInfo.Payload);
            XmlElement lpAmount = lpPayload.DocumentElement["Amount"];
            decimal? lpValue = lpAmount == null ? (decimal?)null : long.Parse(lpAmount.InnerText, CultureInfo.InvariantCulture) / 100m;
            XmlElement lpReference = lpPayload.DocumentElement["ReferenceTransactionID"];
            return lpReference != null ? m_Ledger.Reference(lpReference.InnerText, lpValue) : m_Ledger.Sale(lpCardData, lpValue);
        }

        static string Reply(Result lpResult, bool lpEMV)
        {
            XElement lpReply = new XElement("Response",
                new XElement("Status", lpResult.Status),
                new XElement("Message", lpResult.Message),
                new XElement("TransactionID", lpResult.TransactionID),
                new XElement("AuthCode", lpResult.AuthCode ?? ""),
                new XElement("Amount", lpResult.Amount.HasValue ? lpResult.Amount.Value.ToString("0.00", CultureInfo.InvariantCulture) : ""));
            if (lpEMV)
            {
                lpReply.Add(new XElement("IssuerAuthenticationData", Ledger.IssuerAuthenticationData(lpResult)));
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + lpReply.ToString(SaveOptions.DisableFormatting);
        }

        public DF.ProcessCardSwipeResponse ProcessCardSwipe(DF.ProcessCardSwipeRequest lpRequest)
        {
            Result lpResult = Process(lpRequest.Authentication, lpRequest.PayloadInfo, lpRequest.EncryptedCardSwipe == null ? null : lpRequest.EncryptedCardSwipe.Track2);
            return new DF.ProcessCardSwipeResponse
            {
                CustomerTransactionID = lpRequest.CustomerTransactionID,
                MagTranID = lpResult.MagTranID,
                TransactionUTCTimestamp = lpResult.Timestamp,
                CardSwipeOutput = new DF.CardSwipeOutput { CardID = lpResult.CardID },
                PayloadResponse = Reply(lpResult, false),
            };
        }

        public DF.ProcessEMVSREDResponse ProcessEMVSRED(DF.ProcessEMVSREDRequest lpRequest)
        {
            Result lpResult = Process(lpRequest.Authentication, lpRequest.PayloadInfo, lpRequest.EMVSREDInput == null ? null : lpRequest.EMVSREDInput.EMVSREDData);
            return new DF.ProcessEMVSREDResponse
            {
                CustomerTransactionID = lpRequest.CustomerTransactionID,
                MagTranID = lpResult.MagTranID,
                TransactionUTCTimestamp = lpResult.Timestamp,
                EMVSREDOutput = new DF.EMVSREDOutput { CardID = lpResult.CardID },
                PayloadResponse = Reply(lpResult, true),
            };
        }

        public Task<DF.ProcessCardSwipeResponse> ProcessCardSwipeAsync(DF.ProcessCardSwipeRequest lpRequest) { return Task.FromResult(ProcessCardSwipe(lpRequest)); }
        public Task<DF.ProcessEMVSREDResponse> ProcessEMVSREDAsync(DF.ProcessEMVSREDRequest lpRequest) { return Task.FromResult(ProcessEMVSRED(lpRequest)); }
    }
}
