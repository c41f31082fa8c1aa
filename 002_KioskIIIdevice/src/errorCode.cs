/*
 * Turns a RETURN_CODE into a short message for display, using a fixed table built once when the
 * class is first used. getErrorString looks a code up and falls back to "Unknown error" for any
 * code the table lacks, so it never returns null. The table is never written after initialization,
 * so concurrent lookups need no lock.
 */
using System.Collections.Generic;

namespace IDTechSDK
{
    public static class errorCode
    {
        /// <summary>
        /// The collection initializer calls Add for each entry. Listing the same code twice would
        /// throw when the type initializes, and every later use of errorCode would then fail with
        /// TypeInitializationException.
        /// </summary>
        static readonly Dictionary<RETURN_CODE, string> descriptions = new Dictionary<RETURN_CODE, string>
        {
            { RETURN_CODE.RETURN_CODE_DO_SUCCESS, "Success" },
            { RETURN_CODE.RETURN_CODE_NO_TRACK_DATA, "No track data" },
            { RETURN_CODE.RETURN_CODE_INVALID_ARGUMENT, "Invalid argument" },
            { RETURN_CODE.RETURN_CODE_INVALID_INPUT, "Invalid input" },
            { RETURN_CODE.RETURN_CODE_COMMAND_INVALID, "Command not available on this reader" },
            { RETURN_CODE.RETURN_CODE_COMMAND_ERROR, "Command error" },
            { RETURN_CODE.RETURN_CODE_COMMAND_NO_RESPONSE, "No response from the reader" },
            { RETURN_CODE.RETURN_CODE_NO_DEVICE_CONNECTION, "No reader connected" },
            { RETURN_CODE.RETURN_CODE_UNABLE_TO_PROCESS, "Unable to process the reader's response" },
            { RETURN_CODE.RETURN_CODE_VALUE_NOT_FOUND, "Value not found" },
            { RETURN_CODE.RETURN_CODE_EMPTY_DATA, "Empty data" },
            { RETURN_CODE.RETURN_CODE_NO_TRANSACTION, "No transaction" },
            { RETURN_CODE.RETURN_CODE_FW_UPDATE_ERROR, "Firmware update error" },
            { RETURN_CODE.RETURN_CODE_BL_CHECKSUM_ERROR, "Bootloader checksum error" },
            { RETURN_CODE.RETURN_CODE_BL_INVALID_FW_FILE, "Invalid firmware file" },
            { RETURN_CODE.RETURN_CODE_BL_PING_FAIL, "Bootloader ping failed" },
            { RETURN_CODE.BL_RETURN_CODE_DOWNLOADING_FIRMWARE, "Downloading firmware" },
            { RETURN_CODE.BL_RETURN_CODE_ENCRYPTION_MISMATCH, "Firmware encryption mismatch" },
            { RETURN_CODE.BL_RETURN_CODE_FIRMWARE_TRANSFER_IN_PROGRESS, "Firmware transfer in progress" },
            { RETURN_CODE.BL_RETURN_CODE_INVALID_FW_FILE, "Invalid firmware file" },
            { RETURN_CODE.BL_RETURN_CODE_INVALID_SEGMENTS, "Invalid firmware segments" },
            { RETURN_CODE.BL_RETURN_CODE_PROCESSING_FIRMWARE, "Processing firmware" },
            { RETURN_CODE.BL_RETURN_CODE_TRANSFER_FINISHED, "Transfer finished" },
            { RETURN_CODE.BL_RETURN_CODE_TRANSFER_IN_PROGRESS, "Transfer in progress" },
            { RETURN_CODE.BL_RETURN_CODE_UPLOADING_FIRMWARE, "Uploading firmware" },
            { RETURN_CODE.PP_GEN3TABLET_FW_DFU_START, "Firmware update started" },
            { RETURN_CODE.PP_GEN3TABLET_FW_DFU_CHANGE_MODE_TO_BOOTLOADER, "Entering bootloader mode" },
            { RETURN_CODE.PP_GEN3TABLET_FW_DFU_FORCE_RESTART, "Applying firmware update" },
            { RETURN_CODE.VP3300_RKI_START, "Key loading started" },
            { RETURN_CODE.VP3300_RKI_FAIL_SERIAL, "Key loading: could not read the serial number" },
            { RETURN_CODE.VP3300_RKI_FAIL_CERTS, "Key loading failed" },
            { RETURN_CODE.VP3300_RKI_FAIL_KEY_DEVICE_GROUP, "Key loading: no key group" },
            { RETURN_CODE.VP3300_RKI_FAIL_PEDI, "Key loading: PEDI failed" },
            { RETURN_CODE.VP3300_RKI_FAIL_RSA, "Key loading: invalid RSA" },
            { RETURN_CODE.VP3300_RKI_FAIL_PEDK, "Key loading: invalid key request response" },
            { RETURN_CODE.VP3300_RKI_FAIL_PEDK_SET_KEY, "Key loading: invalid key" },
            { RETURN_CODE.VP3300_RKI_FAIL_PEDV, "Key loading: PEDV failed" },
            { RETURN_CODE.VP3300_RKI_FAIL_PEDV_VERIFY_KEY, "Key loading: key verification failed" },
            { RETURN_CODE.VP3300_RKI_UPDATE_FINISHED, "Key loading finished" },
            { RETURN_CODE.VP3300_RKI_UPDATE_MORE_KEYS, "Key loading finished, more keys available" },
            { RETURN_CODE.VP3300_RKI_FAIL_STOP_SECURE_TASK_MODE, "Key loading: could not end secure task mode" },
            { RETURN_CODE.VP3300_RKI_UNKNOWN_FAIL, "Key loading: unexpected failure" },
            { RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_DEVICEREQUEST, "Key loading: reader key request failed" },
            { RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_GET_KEYS, "Key loading: key server request failed" },
            { RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_SET_KEY, "Key loading: reader could not load the key" },
            { RETURN_CODE.VP3300_RKI_SYMMETRIC_FAIL_VALIDATE_KEY, "Key loading: key server did not validate the key" },
            { RETURN_CODE.RETURN_CODE_IDG_INCORRECT_HEADER, "Reader: incorrect frame header" },
            { RETURN_CODE.RETURN_CODE_IDG_UNKNOWN_COMMAND, "Reader: unknown command" },
            { RETURN_CODE.RETURN_CODE_IDG_UNKNOWN_SUBCOMMAND, "Reader: unknown sub-command" },
            { RETURN_CODE.RETURN_CODE_IDG_CRC_ERROR, "Reader: CRC error in frame" },
            { RETURN_CODE.RETURN_CODE_IDG_INCORRECT_PARAMETER, "Reader: incorrect parameter" },
            { RETURN_CODE.RETURN_CODE_IDG_PARAMETER_NOT_SUPPORTED, "Reader: parameter not supported" },
            { RETURN_CODE.RETURN_CODE_IDG_MALFORMATTED_DATA, "Reader: malformatted data" },
            { RETURN_CODE.RETURN_CODE_IDG_TIMEOUT, "Reader: timeout" },
            { RETURN_CODE.RETURN_CODE_IDG_FAILED, "Reader: failed" },
            { RETURN_CODE.RETURN_CODE_IDG_COMMAND_NOT_ALLOWED, "Reader: command not allowed" },
            { RETURN_CODE.RETURN_CODE_IDG_SUBCOMMAND_NOT_ALLOWED, "Reader: sub-command not allowed" },
            { RETURN_CODE.RETURN_CODE_IDG_BUFFER_OVERFLOW, "Reader: buffer overflow" },
            { RETURN_CODE.RETURN_CODE_IDG_USER_INTERFACE_EVENT, "Reader: user interface event" },
        };

        public static string getErrorString(RETURN_CODE code)
        {
            string text;
            // TryGetValue leaves nothing half-read. A code absent from the table, including an
            // integer cast to RETURN_CODE outside the enum, yields "Unknown error".
            return descriptions.TryGetValue(code, out text) ? text : "Unknown error";
        }
    }
}
