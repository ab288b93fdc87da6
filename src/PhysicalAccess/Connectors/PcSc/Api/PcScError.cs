/*
 * Gives every PC/SC return code a name and, through a Description attribute, a readable sentence.
 * The uint base lets values above 0x7FFFFFFF be written as plain hex literals, and lets a 32-bit
 * native code be cast straight in, as PcScLite.ToError does. A code with no member still casts to
 * the enum, but it then has neither a name nor a description, so code that reads the attribute
 * must cope with that. The values are fixed by the platform library and must not be renumbered.
 */
using System.ComponentModel;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// PC/SC return codes, each described for <see cref="PcScException"/> messages.
    /// </summary>
    public enum PcScError : uint
    {
        /// <summary>
        /// Zero is the only member without the top bit set; every other value starts at 0x80100001.
        /// </summary>
        [Description("No error was encountered.")]
        ScardSSuccess = 0x00000000,
        [Description("An internal consistency check failed.")]
        ScardFInternalError = 0x80100001,
        /// <summary>
        /// A blocking GetStatusChange returns this after Cancel is called on the same context.
        /// </summary>
        [Description("The action was cancelled by an SCardCancel request.")]
        ScardECancelled = 0x80100002,
        [Description("The supplied handle was invalid.")]
        ScardEInvalidHandle = 0x80100003,
        [Description("One or more of the supplied parameters could not be properly interpreted.")]
        ScardEInvalidParameter = 0x80100004,
        [Description("Registry startup information is missing or invalid.")]
        ScardEInvalidTarget = 0x80100005,
        [Description("Not enough memory available to complete this command.")]
        ScardENoMemory = 0x80100006,
        [Description("An internal consistency timer has expired.")]
        ScardFWaitedTooLong = 0x80100007,
        /// <summary>
        /// Reported by the calls that take a buffer length by ref when the buffer given is smaller
        /// than the data.
        /// </summary>
        [Description("The data buffer to receive returned data is too small for the returned data.")]
        ScardEInsufficientBuffer = 0x80100008,
        [Description("The specified reader name is not recognized.")]
        ScardEUnknownReader = 0x80100009,
        /// <summary>
        /// GetStatusChange returns this when its timeout passes with no change in any reader.
        /// </summary>
        [Description("The user-specified timeout value has expired.")]
        ScardETimeout = 0x8010000A,
        /// <summary>
        /// Comes from connecting to, or starting a transaction on, a card that another connection
        /// holds exclusively.
        /// </summary>
        [Description("The smart card cannot be accessed because of other connections outstanding.")]
        ScardESharingViolation = 0x8010000B,
        [Description("The operation requires a smart card, but no smart card is currently in the device.")]
        ScardENoSmartcard = 0x8010000C,
        [Description("The specified smart card name is not recognized.")]
        ScardEUnknownCard = 0x8010000D,
        [Description("The system could not dispose of the media in the requested manner.")]
        ScardECantDispose = 0x8010000E,
        [Description("The requested protocols are incompatible with the protocol currently in use with the smart card.")]
        ScardEProtoMismatch = 0x8010000F,
        [Description("The reader or smart card is not ready to accept commands.")]
        ScardENotReady = 0x80100010,
        [Description("One or more of the supplied parameters values could not be properly interpreted.")]
        ScardEInvalidValue = 0x80100011,
        [Description("The action was cancelled by the system, presumably to log off or shut down.")]
        ScardESystemCancelled = 0x80100012,
        [Description("An internal communications error has been detected.")]
        ScardFCommError = 0x80100013,
        [Description("An internal error has been detected, but the source is unknown.")]
        ScardFUnknownError = 0x80100014,
        [Description("An ATR obtained from the registry is not a valid ATR string.")]
        ScardEInvalidAtr = 0x80100015,
        [Description("An attempt was made to end a non-existent transaction.")]
        ScardENotTransacted = 0x80100016,
        /// <summary>
        /// The reader name is known but the reader cannot be used at the moment, unlike
        /// ScardEUnknownReader, which is for an unknown name.
        /// </summary>
        [Description("The specified reader is not currently available for use.")]
        ScardEReaderUnavailable = 0x80100017,
        [Description("The operation has been aborted to allow the server application to exit.")]
        ScardPShutdown = 0x80100018,
        [Description("The PCI Receive buffer was too small.")]
        ScardEPciTooSmall = 0x80100019,
        [Description("The reader driver does not meet minimal requirements for support.")]
        ScardEReaderUnsupported = 0x8010001A,
        [Description("The reader driver did not produce a unique reader name.")]
        ScardEDuplicateReader = 0x8010001B,
        [Description("The smart card does not meet minimal requirements for support.")]
        ScardECardUnsupported = 0x8010001C,
        /// <summary>
        /// This code and ScardEServiceStopped concern the resource manager itself rather than any
        /// card or reader.
        /// </summary>
        [Description("The smart card resource manager is not running.")]
        ScardENoService = 0x8010001D,
        [Description("The smart card resource manager has shut down.")]
        ScardEServiceStopped = 0x8010001E,
        [Description("An unexpected card error has occurred.")]
        ScardEUnexpected = 0x8010001F,
        [Description("No primary provider can be found for the smart card.")]
        ScardEIccInstallation = 0x80100020,
        [Description("The requested order of object creation is not supported.")]
        ScardEIccCreateorder = 0x80100021,
        [Description("This smart card does not support the requested feature.")]
        ScardEUnsupportedFeature = 0x80100022,
        [Description("The identified directory does not exist in the smart card.")]
        ScardEDirNotFound = 0x80100023,
        [Description("The identified file does not exist in the smart card.")]
        ScardEFileNotFound = 0x80100024,
        [Description("The supplied path does not represent a smart card directory.")]
        ScardENoDir = 0x80100025,
        [Description("The supplied path does not represent a smart card file.")]
        ScardENoFile = 0x80100026,
        [Description("Access is denied to this file.")]
        ScardENoAccess = 0x80100027,
        [Description("The smart card does not have enough memory to store the information.")]
        ScardEWriteTooMany = 0x80100028,
        [Description("There was an error trying to set the smart card file object pointer.")]
        ScardEBadSeek = 0x80100029,
        [Description("The supplied PIN is incorrect.")]
        ScardEInvalidChv = 0x8010002A,
        [Description("An unrecognized error code was returned from a layered component.")]
        ScardEUnknownResMng = 0x8010002B,
        [Description("The requested certificate does not exist.")]
        ScardENoSuchCertificate = 0x8010002C,
        [Description("The requested certificate could not be obtained.")]
        ScardECertificateUnavailable = 0x8010002D,
        /// <summary>
        /// The description asks for the same operation to be retried.
        /// </summary>
        [Description("A communications error with the smart card has been detected. Retry the operation.")]
        ScardECommDataLost = 0x8010002F,
        [Description("The requested key container does not exist on the smart card.")]
        ScardENoKeyContainer = 0x80100030,
        [Description("The smart card resource manager is too busy to complete this operation.")]
        ScardEServerTooBusy = 0x80100031,
        /// <summary>
        /// From here on the members describe the card's condition, such as being reset, unpowered
        /// or removed, rather than a bad parameter or resource.
        /// </summary>
        [Description("The reader cannot communicate with the card, due to ATR string configuration conflicts.")]
        ScardWUnsupportedCard = 0x80100065,
        [Description("The smart card is not responding to a reset.")]
        ScardWUnresponsiveCard = 0x80100066,
        [Description("Power has been removed from the smart card, so that further communication is not possible.")]
        ScardWUnpoweredCard = 0x80100067,
        /// <summary>
        /// Under PC/SC, a handle that gets this code can be brought back into use with Reconnect.
        /// </summary>
        [Description("The smart card has been reset, so any shared state information is invalid.")]
        ScardWResetCard = 0x80100068,
        /// <summary>
        /// Reconnecting cannot help here until a card is in the reader again.
        /// </summary>
        [Description("The smart card has been removed, so further communication is not possible.")]
        ScardWRemovedCard = 0x80100069,
        [Description("Access was denied because of a security violation.")]
        ScardWSecurityViolation = 0x8010006A,
        [Description("The card cannot be accessed because the wrong PIN was presented.")]
        ScardWWrongChv = 0x8010006B,
        /// <summary>
        /// Follows repeated wrong PINs and does not clear by trying again.
        /// </summary>
        [Description("The card cannot be accessed because the maximum number of PIN entry attempts has been reached.")]
        ScardWChvBlocked = 0x8010006C,
        [Description("The end of the smart card file has been reached.")]
        ScardWEof = 0x8010006D,
        [Description("The action was cancelled by the user.")]
        ScardWCancelledByUser = 0x8010006E,
        [Description("No PIN was presented to the smart card.")]
        ScardWCardNotAuthenticated = 0x8010006F
    }
}
