// Stand-in of the outside IDTechSDK (which can't be had): the enums and codes that the six parts use.
// The values are this stand-in's own. EXEC_SUCCESS, RETURN_CODE_DO_SUCCESS and RETURN_CODE_OK share 0,
// and the no-answer codes share one value, because the parts compare one send result with each name.
namespace IDTechSDK
{
    public enum RETURN_CODE
    {
        EXEC_SUCCESS = 0,
        RETURN_CODE_DO_SUCCESS = 0,
        RETURN_CODE_OK = 0,
        RETURN_CODE_DO_TIMEOUT = 0xFF01,
        RSP_TIMEOUT_RETURN = RETURN_CODE_DO_TIMEOUT,
        RETURN_CODE_NO_RESPONSE = RETURN_CODE_DO_TIMEOUT,
        RETURN_CODE_DO = 0xFF02,
        RETURN_CODE_DO_FAIL,
        RETURN_CODE_DO_FAILURE,
        RETURN_CODE_FAIL,
        RETURN_CODE_DO_NOT_SUCCESS,
        RETURN_CODE_DO_FAIL_CTLS_TIMEOUT,
        RETURN_CODE_DO_FAIL_INPUT,
        RETURN_CODE_DO_FAIL_PINBLOCK,
        RETURN_CODE_DO_NOTIFICATION_FEATURE_NOT_SUPPORTED,
        RETURN_CODE_DO_NO_VERIFICATION,
        RETURN_CODE_INCORRECT_AMOUNT,
        RETURN_CODE_INCORRECT_TLV,
        RETURN_CODE_NG_EMPTY,
        RETURN_CODE_NG_EMPTY_VALUE,
        RETURN_CODE_NG_INCORRECT_INPUT,
        RETURN_CODE_NOT_READY,
        RETURN_CODE_NOT_SUPPORTED,
        RETURN_CODE_BADPARAM_ERR,
        RETURN_CODE_BAD_PARAMETER,
        RETURN_CODE_BAD_FILE_PATH,
        RETURN_CODE_PARAMETERS_INVALID,
        RETURN_CODE_PARAMETER_OUT_OF_RANGE,
        RETURN_CODE_REQ_PARAM_INVALID,
        RETURN_CODE_INVALID_PARAMETER,
        RETURN_CODE_INVALID_COMMAND,
        RETURN_CODE_NO_COMMAND,
        RETURN_CODE_NO_CALLBACK,
        RETURN_CODE_NO_DEVICE,
        RETURN_CODE_NO_DEVICE_CONNECTED,
        RETURN_CODE_DEVICE_NOT_CONTACTED_BUT_REQUIRED,
        RETURN_CODE_FAILED_LENGTH_ERROR,
        RETURN_CODE_RESP_BAD,
        RETURN_CODE_GENERIC_ERR,
        RETURN_CODE_APP_IS_FAILURE,
        RETURN_CODE_CONTACTLESS_ERROR,
        RETURN_CODE_INCOMPLETE_CERTIFICATE_ERROR,
        RETURN_CODE_PROGRESS_STATUS,
        RETURN_CODE_STATUS,
        RETURN_CODE_ERR_REGISTRATION_GENERAL_FAILURE,
        RETURN_CODE_ERR_REGISTRATION_MISSING_RESPONSE_DATA,
        RETURN_CODE_ERR_RKI_UNKNOWN,
        INVALID_DATA_RETURN,
        INVALID_LENGTH_RETURN,
        INVALID_PARAM_VALUE_RETURN,
        INVALID_RESPONSE_RETURN,
        INVALID_RESPONSE_COMMAND_RETURN,
        DEFAULT_GENERIC_ERROR_RETURN,
    }

    public static class IDTechResources
    {
        public const int RETURN_CODE_IDGEN_LIBRARY_TIMEOUT = (int)RETURN_CODE.RETURN_CODE_DO_TIMEOUT;
    }

    public enum IDT_DEVICE_Types { IDT_DEVICE_UNKNOWN, IDT_DEVICE_AUGUSTA_S, IDT_DEVICE_SPECTRUM, IDT_DEVICE_SpectrumPro, IDTECH_DEVICE_KIOSK_III_ALL }

    public enum ID_AUGUSTA_CONNECTION_Types { ID_AUGUSTA_CONNECTION_UNKNOWN, ID_AUGUSTA_CONNECTION_USB, ID_AUGUSTA_CONNECTION_IP, ID_AUGUSTA_CONNECTION_BLACKCHIRP_USB }

    public enum DEVICE_PROTOCOL_Types { DEVICE_PROTOCOL_UNKNOWN, DEVICE_PROTOCOL_IDG }

    public enum FIRMWARE_TYPE { FWUT_UNKNOWN_FIRMWARE, FWUT_DEVICE_FW, FWUT_RT1050_FW }

    /// <summary>The device's status byte; 0x00 means the command succeeded.</summary>
    public enum CMN_STATUSCODE { CMN_SUCCESS = 0x00 }

    /// <summary>
    /// The object types that make a screen object a button. They lie in the display part's button-type
    /// range (0-4) and clear of its other object types (1 image, 3 text, 4 LED, 5 Ethernet), which
    /// leaves 0 and 2: start and end buttons share 2.
    /// </summary>
    public enum LCD_OBJ_STATUS { LCD_BUTTON = 0, LCD_BUTTON_START = 2, LCD_BUTTON_END = 2 }

    public enum EMV_LCD_DISPLAY_MODE { LCD_MODE_NONE = 0, LCD_MODE_HYBRID_MSR = 0x10 }

    public enum EMV_PIN_MODE { PIN_MODE_CANCEL = 0, PIN_MODE_ONLINE_PIN_DUKPT = 1, PIN_MODE_ONLINE_PIN_MKSK = 2, PIN_MODE_OFFLINE_PIN = 3, PIN_MODE_CLEARED = 4 }

    /// <summary>What an unasked message from the device carries, as handed to the app's callback.</summary>
    public enum DeviceState { TransactionData, EMVCallback, InputEvent, Signature, DataSent }
}
