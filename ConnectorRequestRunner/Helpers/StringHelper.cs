/*
 * Maps the runner's request-type argument to a RequestTypes value. Null or whitespace throws
 * ArgumentNullException, "TestConnection" in any case and with surrounding spaces trimmed gives
 * Healthcheck, and anything else, such as "Run", gives Data.
 */
using SharedModels.Enums;
using System;

namespace ConnectorRequestRunner.Helpers
{
    static class StringHelper
    {
        public static RequestTypes GetRequestType(this string argRequestType)
        {
            if (string.IsNullOrWhiteSpace(argRequestType)) { throw new ArgumentNullException(nameof(argRequestType), "Looks like request type argument was not defined during the runner startup"); }

            if (string.Equals(argRequestType.Trim(), "TestConnection", StringComparison.OrdinalIgnoreCase)) { return RequestTypes.Healthcheck; }
            return RequestTypes.Data;
        }
    }
}
