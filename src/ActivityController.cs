/*
 * Exposes an HTTP endpoint that takes activity data as JSON and passes it to
 * Program.SendActivities. The endpoint answers with a JSON object holding Status, Error and Result
 * fields. Both POST and GET first run AuthenticateRequest, which scans the request headers for one
 * fixed name and value. GET only confirms the service is reachable. POST maps the ACTIVITY_RESULT
 * it gets back to 200 on success and 400 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json.Linq;

namespace CCUREConnectorService
{
    public class ActivityController : ApiController
    {
        /// <summary>
        /// Header name that AuthenticateRequest compares with ==, so the match is exact and
        /// case-sensitive.
        /// </summary>
        string AUTHENTICATION_HEADER_KEY = "xpe_ccure";
        /// <summary>
        /// Expected header value; only the first value of the matching header is compared against
        /// it.
        /// </summary>
        string AUTHENTICATION_HEADER_VALUE = "<AUTHENTICATION_HEADER_VALUE>";

        /// <summary>
        /// Responds to HttpPost requests being made to the API
        /// </summary>
        /// <param name="activityDataJson">Request body, we are asserting FromBodyAttribute)</param>
        /// <returns>
        /// Success status code with success message or 
        /// Failure code with error messages</returns>
        public HttpResponseMessage Post([FromBody] JObject activityDataJson)
        {
            JObject responseContent = new JObject();

            string responseMessage;

            // Set initial values.
            string errorString = "";
            // Stays OTHER_ERROR when SendActivities throws, so an exception still yields a
            // definite Result.
            ACTIVITY_RESULT sendActivityResult = ACTIVITY_RESULT.OTHER_ERROR;

            // Authenticate
            if (!AuthenticateRequest())
            {
                responseContent["Status"] = "Activity Failed to Add";
                responseContent["Error"] = "Failed to authenticate.";
                // Authentication failure here is reported as CONNECTION_ERROR with status 400,
                // while Get answers 401.
                responseContent["Result"] = ACTIVITY_RESULT.CONNECTION_ERROR.ToString();

                responseMessage = responseContent.ToString();

                return new HttpResponseMessage()
                {
                    StatusCode = System.Net.HttpStatusCode.BadRequest,
                    Content = new StringContent(responseMessage, System.Text.Encoding.UTF8, "application/json")
                };
            }

            try
            {
                // SendActivities may write text into errorString through the ref parameter, and
                // its returned value alone decides success.
                sendActivityResult = Program.SendActivities(activityDataJson, ref errorString);
            }
            catch(Exception e)
            {
                // The exception message is appended, so any text SendActivities already wrote
                // before throwing is kept.
                errorString += e.Message;
            }

            responseContent["Status"] = sendActivityResult == ACTIVITY_RESULT.SUCCESS
                ? "Activity Added"
                : "Activity Failed to Add";

            // An empty or null error text is shown as "None" rather than left blank.
            responseContent["Error"] = string.IsNullOrEmpty(errorString)
                ? "None"
                : errorString;

            responseContent["Result"] = sendActivityResult.ToString();

            responseMessage = responseContent.ToString();

            return new HttpResponseMessage()
            {
                StatusCode = sendActivityResult == ACTIVITY_RESULT.SUCCESS ? HttpStatusCode.OK : HttpStatusCode.BadRequest,
                Content = new StringContent(responseMessage, Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Basically just returns a 200 Status code to let the TA
        ///     know that the API is still alive and well
        /// </summary>
        /// <returns>200 responses</returns>
        public HttpResponseMessage Get()
        {

            // Authenticate
            if (!AuthenticateRequest())
            {
                // Failed authentication on the liveness check returns 401 with no body.
                return new HttpResponseMessage() { StatusCode = HttpStatusCode.Unauthorized, Content = null };
            }

            return new HttpResponseMessage() {StatusCode = HttpStatusCode.OK, Content = new StringContent("Activity server alive.") };
        }

        private bool AuthenticateRequest()
        {

            // Find the required tokens
            foreach (KeyValuePair<string, IEnumerable<string>> header in Request.Headers)
            {
                string key = header.Key;
                // A header carrying several values is judged by its first value only.
                string value = System.Linq.Enumerable.First(header.Value);

                // A matching name with the wrong value does not return early; the loop continues
                // and ends in false.
                if (key == AUTHENTICATION_HEADER_KEY)
                {
                    if (value == AUTHENTICATION_HEADER_VALUE)
                    {
                        return true;
                    }
                }
            }

            // Reached when no header has both the expected name and value.
            return false;
        }


    }
}
