/*
 * Holds the state, handlers and address that the transport services share, and supplies do-nothing
 * defaults for the transport operations. Callers register handlers with initialize and set the
 * address and device ID. They then call connect, sendData and disconnect, which subclasses
 * override. setState is the place where state changes are reported to the registered state
 * handler.
 */
using System;

namespace FENLAFEN {
    public class MTPPBaseService : IMTService {
        protected Action<MTServiceState> m_serviceStateHandler;
        protected Action<Byte[]> m_commandDataHandler;
        protected Action<Byte[]> m_cardDataHandler;
        protected Action<MTCardDataError> m_cardDataErrorHandler;

        /// <summary>
        /// Keeps the enum's default value until the first setState or direct assignment.
        /// </summary>
        protected MTServiceState m_state;
        protected string m_address;
        protected string m_deviceID;
        protected Guid m_serviceGuid;

        /// <summary>
        /// The address and device ID start empty rather than null, so the empty-string checks in
        /// subclasses work before any setAddress call.
        /// </summary>
        public MTPPBaseService()
        {
            m_address = String.Empty;
            m_deviceID = String.Empty;
        }

        ~MTPPBaseService()
        {
        }

        /// <summary>
        /// Notifies only on an actual change, so a call with the current state does nothing. The
        /// HID and network services call it repeatedly without duplicate notices. They assign
        /// m_state directly when they need the next call to notify.
        /// </summary>
        protected void setState(MTServiceState state)
        {
            if (m_state != state)
            {
                m_state = state;

                if (m_serviceStateHandler != null)
                {
                    m_serviceStateHandler.Invoke(m_state);
                }
            }
        }

        public MTServiceState getState()
        {
            return m_state;
        }

        public void setServiceUUID(Guid serviceGuid)
        {
            m_serviceGuid = serviceGuid;
        }

        /// <summary>
        /// Replaces all four handlers. A null handler is stored as given, and the checks before
        /// each invoke skip it.
        /// </summary>
        public virtual void initialize(
            Action<MTServiceState> serviceStateHandler,
            Action<Byte[]> commandDataHandler,
            Action<Byte[]> cardDataEventHandler,
            Action<MTCardDataError> cardDataErrorHandler)
        {
            m_serviceStateHandler = serviceStateHandler;
            m_commandDataHandler = commandDataHandler;
            m_cardDataHandler = cardDataEventHandler;
            m_cardDataErrorHandler = cardDataErrorHandler;
        }

        public virtual void initialize(
            Action<MTServiceState> serviceStateHandler,
            Action<Byte[]> commandDataHandler,
            Action<Byte[]> deviceDataHandler,
            Action<Byte[]> cardDataEventHandler,
            Action<MTCardDataError> cardDataErrorHandler)
        {
            m_serviceStateHandler = serviceStateHandler;
            m_commandDataHandler = commandDataHandler;
            m_cardDataHandler = cardDataEventHandler;
            m_cardDataErrorHandler = cardDataErrorHandler;
        }

        /// <summary>
        /// The HID and network services override this to resolve or parse the value before it is
        /// stored.
        /// </summary>
        public virtual void setAddress(string address)
        {
            m_address = address;
        }

        public virtual void setDeviceID(string deviceID)
        {
            m_deviceID = deviceID;
        }

        public virtual void connect()
        { }

        virtual public void disconnect()
        { }

        virtual public void sendData(Byte[] data)
        { }

        /// <summary>
        /// Defaults for device details: a transport that does not override them reports the
        /// not-available battery constant and empty strings.
        /// </summary>
        virtual public long getBatteryLevel()
        {
            return MTDeviceConstants.BATTERY_LEVEL_NA;
        }

        virtual public string getDeviceName()
        {
            return "";
        }

        virtual public string getFirmwareID()
        {
            return "";
        }

        virtual public string getDeviceSerial()
        {
            return "";
        }

        virtual public string getCapMagnePrint()
        {
            return "";
        }

        virtual public string getCapMagnePrintEncryption()
        {
            return "";
        }

        virtual public string getCapMagneSafe20Encryption()
        {
            return "";
        }

        virtual public string getCapMagStripeEncryption()
        {
            return "";
        }

        virtual public string getCapMSR()
        {
            return "";
        }

        virtual public string getCapTracks()
        {
            return "";
        }

        virtual protected void getResponse(UInt32 responseId)
        { }

        /// <summary>
        /// These capability answers are not virtual, so every transport returns the same fixed
        /// values.
        /// </summary>
        public bool isOutputChannelConfigurable()
        {
            return false;
        }

        public bool isServiceEMV()
        {
            return true;
        }

        public bool isServiceOEM()
        {
            return false;
        }
    }
}
