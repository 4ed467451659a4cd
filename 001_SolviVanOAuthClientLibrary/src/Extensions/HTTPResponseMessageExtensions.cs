namespace SolviVan.OAuthClientLibrary.Extensions
{
    using System;
    using System.Net.Http;
    using System.Runtime.Serialization.Json;
    using System.Threading.Tasks;
    using JSONModels;
    using Interfaces.Exceptions;

    /// <summary>
    /// Extensions for <see cref="HttpResponseMessage"/>
    /// </summary>
    public static class HTTPResponseMessageExtensions
    {
        /// <summary>
        /// Parse a SolviVan response into the desired JSON object, OrdinalIgnoreCase, throw an exception if non 200 response
        /// </summary>
        /// <param name="responseMessage">ResponseMessage, typically from a <see cref="HttpClient"/></param>
        /// <returns>Task containing the serialised object</returns>
        public static async Task<TResponse> ParseJSONResponse<TResponse>(this HttpResponseMessage responseMessage)
        {
            if (responseMessage == null)
                throw new ArgumentNullException(nameof(responseMessage));

            try
            {
                // Only 200 is read as a success body; any other 2xx falls through to the final
                // exception.
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return await responseMessage.DeserialiseJSONResponse<TResponse>().ConfigureAwait(false);
                }

                // A 400 body is read as the service's error reply and raised as a typed exception
                // carrying its error code and description.
                if (responseMessage.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    //Response came back but status code was bad - read the error response
                    SolviVanErrorResponse failedResponse =
                        await responseMessage.DeserialiseJSONResponse<SolviVanErrorResponse>().ConfigureAwait(false);
                    // This throw is not a SerializationException, so it leaves the try unwrapped;
                    // only a malformed body is rewrapped below.
                    throw new OAuthSolviVanWebException(string.Empty, failedResponse.Error, failedResponse.ErrorDescription);
                }
            }
            catch (System.Runtime.Serialization.SerializationException serEx)
            {
                // The status code is kept in the message, since a parse failure on either the 200
                // or the 400 path reaches here.
                throw new OAuthWebException(serEx, "Failed to deserialise JSON response, got status code: {0}",
                    responseMessage.StatusCode);
            }

            // Reached for every status other than 200 and 400, including other error and success
            // codes.
            throw new OAuthWebException("Status code of type ok expected, got: {0}", responseMessage.StatusCode);
        }

        /// <summary>
        /// Parse a SolviVan response into the desired JSON object, OrdinalIgnoreCase
        /// </summary>
        /// <typeparam name="TResponse">The expected respose to deserialise</typeparam>
        /// <param name="responseMessage">ResponseMessage, typically from a <see cref="HttpClient"/></param>
        /// <returns>Task containing the serialised object</returns>
        public static async Task<TResponse> DeserialiseJSONResponse<TResponse>(this HttpResponseMessage responseMessage)
        {
            if (responseMessage == null)
                throw new ArgumentNullException(nameof(responseMessage));

            //Extract response body as a stream
            using (var responseStream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                // A new serializer per call; DataContractJsonSerializer matches member names
                // exactly as given by the DataMember names.
                var serializer = new DataContractJsonSerializer(typeof(TResponse));
                return (TResponse) serializer.ReadObject(responseStream);
            }
        }
    }
}
