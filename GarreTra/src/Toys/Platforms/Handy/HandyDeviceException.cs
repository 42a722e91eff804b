/*
 * Builds an exception message from an optional client message and an optional device response, and
 * records whether that response reported the device as not connected.
 */
using System;
using System.Text;

namespace GarreTra.Toys.Platforms.Handy
{
    public sealed class HandyDeviceException : Exception
    {
        public HandyDeviceException(string message = null, HandyResponse response = null)
        {
            var total = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(message))
            {
                total.Append($"Client error: {message}.\n");
            }
            if (response != null)
            {
                if (!string.IsNullOrWhiteSpace(response.error))
                {
                    total.Append($"Server or device error \"{response.error}\"\n");
                }
                if (!response.connected)
                {
                    total.Append($"Device is not connected.\n");
                }
            }
            // With neither a message nor a response, Message is empty.
            Message = total.ToString();
            // `!response?.connected` is null when response is null, so the ?? gives false; with a
            // response, Disconnected is true exactly when connected is false.
            Disconnected = (!response?.connected) ?? false;
        }

        public bool Disconnected { get; private set; }

        public override string Message { get; }
    }
}
