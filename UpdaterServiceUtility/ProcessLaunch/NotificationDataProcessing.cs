/*
 * Converts notification fields to and from a single string. Encoding serializes a NotificationData
 * to JSON, takes its UTF-8 bytes and Base64-encodes them; decoding reverses those steps, so the
 * output of EncodeNotificationData is what DecodeNotificationData accepts.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using UpdaterServiceUtility.Models;

namespace UpdaterServiceUtility.ProcessLaunch
{
    /// <summary>
    /// NotificationDataProcessing class provides the required methods to pass dynamic text and action to Updater UI.
    /// </summary>
    public static class NotificationDataProcessing
    {
        #region Public Methods

        /// <summary>
        /// Method to decode Notification data
        /// </summary>
        public static NotificationData DecodeNotificationData(string argument)
        {
            // Blank input yields null, and so, through the catch below, does text that is not
            // valid Base64 or not valid JSON; callers must check for null.
            if (string.IsNullOrWhiteSpace(argument))
            {
                return null;
            }

            try
            {
                var encodedBytes = Convert.FromBase64String(argument);
                string decodedString = Encoding.UTF8.GetString(encodedBytes);

                return JsonConvert.DeserializeObject<NotificationData>(decodedString);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Method to encode the notification data
        /// </summary>
        public static string EncodeNotificationData(string title, string message, string buttonText, ButtonAction buttonAction, bool isUpdateInstallInProgress, bool noButton)
        {
            // All three texts must be non-blank. Otherwise an empty string is returned, which
            // DecodeNotificationData in turn maps to null.
            if (string.IsNullOrWhiteSpace(title)
                || string.IsNullOrWhiteSpace(message)
                || string.IsNullOrWhiteSpace(buttonText))
            {
                return string.Empty;
            }
                
            try
            {
                NotificationData notificationData = new NotificationData
                {
                    Title = title,
                    Message = message,
                    ButtonText = buttonText,
                    ButtonAction = buttonAction,
                    IsUpdateInstallInProgress = isUpdateInstallInProgress,
                    NoButton = noButton
                };

                string json = JsonConvert.SerializeObject(notificationData);
                var bytes = Encoding.UTF8.GetBytes(json);
                // Base64 output holds only letters, digits, '+', '/' and '=', so the payload
                // carries no spaces or quotes.
                return Convert.ToBase64String(bytes);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        #endregion

    }
}
