/*
 * Takes a JSON request and a list of parameter names, and replaces the string values those names
 * select with DPAPI-encrypted, hex-encoded text, then returns the re-serialized JSON.
 * SerializeSecureStringJsonParams parses the request once into a JObject, removes duplicate names,
 * and routes each name by its prefix to a Process method. That method walks a fixed path in the
 * tree and edits it in place. Every path ends in ConvertToSecureString, and the shapes that hold
 * lists of values share ProcessAttributeValues. Because the tree is edited in place, changes made
 * for earlier names stay in place for later ones, and an exception that escapes to the top level
 * makes the call return the original input unchanged.
 */
using ConnectorRequestRunner.Workers.Interfaces;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static ConnectorRequestRunner.Helpers.LogManagerExtensions;
using static ConnectorRequestRunner.Helpers.ReflectionHelper;
using Enums = SharedModels.Enums;

namespace ConnectorRequestRunner.Workers
{
    /// <summary>
    /// Holds only the optional log manager. Each call works on its own parsed JObject, so nothing
    /// is kept between calls to SerializeSecureStringJsonParams.
    /// </summary>
    internal class SecureStringTransformerWorker : ISecureStringTransformer
    {
        /// <summary>
        /// Prefixes are matched with OrdinalIgnoreCase, and their Length is used to cut off the
        /// attribute name, so "[MANSYS].ldapPassword" yields "ldapPassword". This prefix and the
        /// next one differ at their eighth character (']' versus '.'), so neither starts with the
        /// other and the order in which the two are tested does not matter.
        /// </summary>
        private const string ManSysParameterPrefix = "[mansys].";
        private const string ManSysAttributePrefix = "[mansys.attributes].";

        /// <summary>
        /// Selects a value directly under the root "object" node; it is 17 characters long, which
        /// Substring uses to cut off the name.
        /// </summary>
        private const string TestConnectionParameterPrefix = "[testconnection].";

        /// <summary>
        /// Selects a property on each element of the root "attributes" array; it is 8 characters
        /// long.
        /// </summary>
        private const string LoginModuleConnectionParameterPrefix = "[login].";

        /// <summary>
        /// May be null; every log call below uses the null-conditional operator, so the worker runs
        /// without logging when none is given.
        /// </summary>
        private ILogManager _logManager;

        public SecureStringTransformerWorker(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// Returns json unchanged when the input is blank, when parameterSet is null or empty, or
        /// when an exception escapes processing; otherwise it returns the compact serialization of
        /// the edited tree. Example: {"object":{"pw":"x"}} with ["[testconnection].pw"] returns
        /// {"object":{"pw":"&lt;hex text&gt;"}}.
        /// </summary>
        public string SerializeSecureStringJsonParams(
            string json,
            IEnumerable<string> parameterSet)
        {
            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                "Called 'SerializeSecureStringJsonParams'",
                GetFullMethodName());

            // ---
            // Return json string, if the request string to convert is empty.
            // ---
            if (string.IsNullOrWhiteSpace(json))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    "Returning unchanged string because input json parameter is null or empty",
                    GetFullMethodName());

                return json;
            }

            // ---
            // Return json string, if the parameters to convert is empty.
            // ---
            if (parameterSet == null ||
                !parameterSet.Any())
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Debug,
                    "Returning unchanged string because parameterSet is empty. This is normal situation.",
                    GetFullMethodName());

                return json;
            }

            // Count() enumerates parameterSet again, and the number it logs still includes
            // duplicates and blank entries that are dropped below.
            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"parameterSet to secure contains '{parameterSet.Count()}' elements.",
                GetFullMethodName());

            // JObject.Parse throws for malformed text and for a top-level array or scalar, so only
            // JSON objects get past parsing; the catch below turns any such failure into returning
            // the input.
            try
            {
                // ---
                // Parse the request.
                // ---
                JObject requestObject = JObject.Parse(json);

                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Debug,
                    "Successfully parsed request as JSON object",
                    GetFullMethodName());

                // ---
                // Remove the duplicate parameters to convert into SecureString
                // ---
                HashSet<string> parameterSetToSecure = new HashSet<string>(
                    parameterSet, StringComparer.OrdinalIgnoreCase);

                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Debug,
                    "Starting processing secure parameters",
                    GetFullMethodName());

                // Duplicates were removed case-insensitively before trimming, so "Password" and
                // "password" become one entry, the first one seen. The enumeration order of the
                // set is not guaranteed to match the input order.
                foreach (var parameter in parameterSetToSecure)
                {
                    // Null or whitespace-only names are skipped without a log entry; the names
                    // that remain are trimmed only at their ends.
                    if (!string.IsNullOrWhiteSpace(parameter))
                    {
                        string param = parameter.Trim();

                        _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Debug,
                            $"Processing '{param}'",
                            GetFullMethodName());

                        // Prefix tests are case-insensitive and run in this order. A name that
                        // matches none of them is treated as a plain attribute name, so
                        // "[mansys]x" is searched as a regular attribute with exactly that name.
                        if (param.StartsWith(ManSysParameterPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Valid format: "[mansys].[index]"
                            // Ex: "[mansys].ldapPassword" or "[mansys].ldapBindDN"
                            ProcessMetadataAttribute(requestObject, param);
                        }
                        else if (param.StartsWith(ManSysAttributePrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Valid format: "[mansys.attributes].[name]"
                            // Ex: "[mansys.attributes].password" or "[mansys.attributes].activationPassword"
                            ProcessMetadataNestedAttribute(requestObject, param);
                        }
                        else if (param.StartsWith(TestConnectionParameterPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Valid format: "[testconnection].[name]"
                            // Ex: "[testconnection].ldapPassword" or "[testconnection].ldapBindDN"
                            ProcessTestConnectionAttribute(requestObject, param);
                        }
                        else if (param.StartsWith(LoginModuleConnectionParameterPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Valid format: "[login].[name]"
                            // Ex: "[login].oldPassword" or "[login].newPassword"
                            ProcessLoginModuleConnectionAttribute(requestObject, param);
                        }
                        else
                        {
                            // Valid format: "[index]"
                            // Ex: "password" or "activationPassword"
                            ProcessRegularAttribute(requestObject, param);
                        }

                        _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Debug,
                            $"Finished processing '{param}'",
                            GetFullMethodName());
                    }
                }

                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Debug,
                    "All secure parameters processed, exiting.",
                    GetFullMethodName());

                // Formatting.None writes the tree on one line with no indentation, so the output's
                // whitespace differs from the input even when no value was changed.
                return requestObject.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                // ---
                // If exception occured during converting the parameters into SecureSting then return unchanged string to 'SecuringWorker'.
                // ---
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"JSON parsing for converting parameters to SecureString failed due to '{ex}'. Will return unchanged string.",
                    GetFullMethodName());

                // The original input is returned, so any edits already made to requestObject
                // before the exception are discarded.
                return json;
            }
        }

        /// <summary>
        /// Encrypts the string property named by the suffix on each element of the root
        /// "attributes" array. For example,
        /// {"attributes":[{"newPassword":"a"},{"newPassword":"b"}]} with "[login].newPassword"
        /// encrypts both values. The guards below repeat the dispatcher's checks, so a direct call
        /// with a bad parameter only logs and returns.
        /// </summary>
        private void ProcessLoginModuleConnectionAttribute(
                        JObject jsonObject,
                        string parameter)
        {
            if (jsonObject == null)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"jsonObject is null. Skipping.",
                    GetFullMethodName());

                return;
            }

            if (string.IsNullOrWhiteSpace(parameter))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    $"parameter is null or empty. Skipping.",
                    GetFullMethodName());

                return;
            }

            if (!parameter.StartsWith(LoginModuleConnectionParameterPrefix, StringComparison.OrdinalIgnoreCase))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    $"Invalid parameter format: '{parameter}'. Expected to start with '{LoginModuleConnectionParameterPrefix}'. Skipping.",
                    GetFullMethodName());
                return;
            }

            // Extract the parameter name after the prefix
            if (parameter.Length <= LoginModuleConnectionParameterPrefix.Length)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"Parameter '{parameter}' has no attribute name after prefix. Skipping.",
                    GetFullMethodName());

                return;
            }

            var paramToProcess = parameter.Substring(LoginModuleConnectionParameterPrefix.Length);

            if (string.IsNullOrWhiteSpace(paramToProcess))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    $"Extracted attribute name is empty. Skipping.",
                    GetFullMethodName());
                return;
            }

            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"Processing Login module attribute '{paramToProcess}' (requested as '{parameter}')",
                GetFullMethodName());

            try
            {
                // The as cast yields null when "attributes" is missing or is not an array, so both
                // cases take the skip branch.
                JArray attributes = jsonObject["attributes"] as JArray;
                if (attributes == null || attributes.Count == 0)
                {
                    _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Debug,
                            $"'attributes' array not found or is empty in JSON. Skipping.",
                            GetFullMethodName());
                    return;
                }
                foreach (JToken attribute in attributes)
                {
                    // Indexing by name is a case-sensitive property lookup on object elements. An
                    // element that is not an object makes this throw, and the catch below logs it;
                    // elements already encrypted stay encrypted.
                    JToken attributeToken = attribute[paramToProcess];
                    if (attributeToken != null)
                    {
                        // Only string values are encrypted; numbers, booleans, objects and JSON
                        // nulls are left as they are and logged as a warning.
                        if (attributeToken.Type == JTokenType.String)
                        {
                            string originalAttributeValue = attributeToken.ToString();
                            string encryptedAttributeValue = ConvertToSecureString(originalAttributeValue);
                            // Assigning a string through the indexer replaces the token with a new
                            // string value at the same position in the tree.
                            attribute[paramToProcess] = encryptedAttributeValue;

                            _logManager?.LogDataOrNonDebugBroadcast(
                                Enums.LogLevel.Debug,
                                $"Successfully secured Login module attribute '{paramToProcess}'",
                                GetFullMethodName());
                        }
                        else
                        {
                            _logManager?.LogDataOrNonDebugBroadcast(
                                Enums.LogLevel.Warning,
                                $"Login module attribute '{paramToProcess}' found but was of type {attributeToken.Type}, " +
                                $"no sense to convert it to a SecureString",
                                GetFullMethodName());
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is not rethrown, so
                // SerializeSecureStringJsonParams goes on to the next name and still returns the
                // edited tree.
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"Error processing Login module attribute '{paramToProcess}': {ex.Message}",
                    GetFullMethodName());
            }
        }

        /// <summary>
        /// Encrypts one string property of the root "object" node. For example,
        /// {"object":{"ldapPassword":"p"}} with "[testconnection].ldapPassword" replaces "p" with
        /// hex text. The guards work the same way as in the login variant.
        /// </summary>
        private void ProcessTestConnectionAttribute(
                JObject jsonObject,
                string parameter)
        {
            if (jsonObject == null)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"jsonObject is null. Skipping.",
                    GetFullMethodName());

                return;
            }

            if (string.IsNullOrWhiteSpace(parameter))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    $"parameter is null or empty. Skipping.",
                    GetFullMethodName());

                return;
            }

            if (!parameter.StartsWith(TestConnectionParameterPrefix, StringComparison.OrdinalIgnoreCase))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    $"Invalid parameter format: '{parameter}'. Expected to start with '{TestConnectionParameterPrefix}'. Skipping.",
                    GetFullMethodName());
                return;
            }

            // Extract the parameter name after the prefix
            if (parameter.Length <= TestConnectionParameterPrefix.Length)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"Parameter '{parameter}' has no attribute name after prefix. Skipping.",
                    GetFullMethodName());

                return;
            }

            var paramToProcess = parameter.Substring(TestConnectionParameterPrefix.Length);

            if (string.IsNullOrWhiteSpace(paramToProcess))
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Warning,
                    $"Extracted attribute name is empty. Skipping.",
                    GetFullMethodName());
                return;
            }

            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"Processing TestConnection attribute '{paramToProcess}' (requested as '{parameter}')",
                GetFullMethodName());

            try
            {
                // TestConnection structure has an "object" node at the root
                JToken testConnectionNode = jsonObject["object"];
                // An explicit "object": null parses to a token of type Null rather than to a C#
                // null, so both forms are checked.
                if (testConnectionNode == null || testConnectionNode.Type == JTokenType.Null)
                {
                    _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Debug,
                            $"'object' node not found or is null in JSON. Skipping.",
                            GetFullMethodName());

                    return;
                }

                // Encrypt the requested attribute if found
                JToken targetAttribute = testConnectionNode[paramToProcess];
                // The lookup is case-sensitive. If "object" is an array or a scalar, the string
                // indexer throws and the catch below logs the error without rethrowing.
                if (targetAttribute != null)
                {
                    if (targetAttribute.Type == JTokenType.String)
                    {
                        // Convert to SecureString immediately
                        string originalAttributeValue = targetAttribute.ToString();
                        string encryptedAttributeValue = ConvertToSecureString(originalAttributeValue);

                        // Replace attribute value inline
                        testConnectionNode[paramToProcess] = encryptedAttributeValue;

                        _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Debug,
                            $"Successfully secured TestConnection attribute '{paramToProcess}'",
                            GetFullMethodName());
                    }
                    else
                    {
                        _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Warning,
                            $"TestConnection attribute '{paramToProcess}' not found but was of type {targetAttribute.Type}" +
                            $", no sense to convert it to a SecureString",
                            GetFullMethodName());
                    }
                }
                else
                {
                    _logManager?.LogDataOrNonDebugBroadcast(
                            Enums.LogLevel.Debug,
                            $"TestConnection attribute '{paramToProcess}' not found for converting to SecureString. Skipping.",
                            GetFullMethodName());
                }
            }
            catch (Exception ex)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"Error processing TestConnection attribute '{paramToProcess}': {ex.Message}",
                    GetFullMethodName());
            }
        }

        /// <summary>
        /// Convert a string into a SecureString using Microsoft encryption
        /// </summary>
        /// <param name="plainText">A string value to convert to SecureString</param>
        /// <returns>SecureString</returns>
        private string ConvertToSecureString(string plainText)
        {
            // Null and empty strings come back unchanged, so an empty value in the JSON stays
            // empty and is not encrypted.
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"Entered 'ConvertToSecureString'",
                GetFullMethodName());

            // Encoding.Unicode gives UTF-16 little-endian bytes, two per character, so the text is
            // recovered by decoding the unprotected bytes as UTF-16.
            try
            {
                // Unicode conversion to byte array
                byte[] plainTextBytes = Encoding.Unicode.GetBytes(plainText);
                // Encrypt using DPAPI (works for SecureString processing)
                byte[] encryptedBytes;
                try
                {
                    // Try machine persistence first
                    _logManager?.LogDataOrNonDebugBroadcast(
                        Enums.LogLevel.Debug,
                        $"Trying encryption with machine key",
                        GetFullMethodName());

                    // No optional entropy is passed, so ProtectedData.Unprotect with null entropy
                    // and the same scope reverses this. The hex output does not record which of
                    // the two scopes produced it.
                    encryptedBytes = ProtectedData.Protect(
                        plainTextBytes,
                        null,
                        DataProtectionScope.LocalMachine);

                    _logManager?.LogDataOrNonDebugBroadcast(
                        Enums.LogLevel.Debug,
                        $"Machine encryption was successful",
                        GetFullMethodName());
                }
                catch
                {
                    // Any exception from the machine-scope attempt leads here, and the CurrentUser
                    // result can only be unprotected under the same user. If this second call also
                    // throws, the outer catch returns the plain text.
                    _logManager?.LogDataOrNonDebugBroadcast(
                        Enums.LogLevel.Debug,
                        $"Fallback to current user key. This is normal situation when running with limited permissions.",
                        GetFullMethodName());

                    // Use current user persistence in case of unprivileged access
                    encryptedBytes = ProtectedData.Protect(
                        plainTextBytes,
                        null,
                        DataProtectionScope.CurrentUser);

                    _logManager?.LogDataOrNonDebugBroadcast(
                        Enums.LogLevel.Debug,
                        $"User key encryption was successful",
                        GetFullMethodName());
                }

                // HEX conversion
                StringBuilder sb = new StringBuilder(encryptedBytes.Length * 2);
                // Each byte becomes two lowercase hex digits, so the string is twice the encrypted
                // length; for example, bytes 0x0A and 0xFF give "0aff".
                foreach (byte chunk in encryptedBytes)
                {
                    sb.AppendFormat("{0:x2}", chunk);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Error,
                    $"Could not convert a string to SecureString " +
                    $"due to '{ex}'. Will return unchanged string",
                    GetFullMethodName());

                // On failure the plain value is returned, and the caller writes it back into the
                // JSON, so the field keeps its original text.
                return plainText;
            }
        }

        /// <summary>
        /// Handles names without a prefix. It walks attributes[*].attributes[*], matches each
        /// entry's "name" case-insensitively, and passes matches to ProcessAttributeValues; for
        /// example, {"attributes":[{"attributes":[{"name":"password","values":[{"value":"s"}]}]}]}
        /// with "Password" encrypts "s". It has no try block, so exceptions rise to
        /// SerializeSecureStringJsonParams, which then returns the original json.
        /// </summary>
        private void ProcessRegularAttribute(
                JObject jsonObject,
                string attributeName)
        {
            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"Processing with securing a regular policy map attribute '{attributeName}'",
                GetFullMethodName());

            // Check if the attribute value is in `attributes` attribute (mandatory).
            if (jsonObject.SelectToken("attributes") is not JArray attributes)
            {
                // Reached when the root has no "attributes" property or that property is not an
                // array; nothing is changed.
                _logManager?.LogDataOrNonDebugBroadcast(
                    Enums.LogLevel.Debug,
                    "Attribute contains empty values. Skiping.",
                    GetFullMethodName());

                return;
            }

            // Check if the attribute value is in `attributes.attributes` (mandatory).
            foreach (var attributesArray in attributes)
            {
                // An outer element without an inner "attributes" array is logged and skipped, and
                // the loop moves on to the next element.
                if (attributesArray["attributes"] is not JArray nestedAttributesArray)
                {
                    _logManager?.LogDataOrNonDebugBroadcast(
                        Enums.LogLevel.Debug,
                        $"'{attributeName}' attribute content does not exist. Skiping.",
                        GetFullMethodName());
                }
                else
                {
                    // Process all the attribute with name `attributeName`.
                    foreach (var attribute in nestedAttributesArray)
                    {
                        // A missing "name" gives null through ?., which never equals a non-empty
                        // attributeName; every matching entry is processed, not only the first.
                        if (string.Equals(attribute["name"]?.ToString(),
                            attributeName,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            ProcessAttributeValues(attribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process a JSON attribute and convert  SecureString for `password` attribute containing.
        /// </summary>
        /// <param name="jsonObject">JSON object containing `password` attribute</param>
        private void ProcessMetadataAttribute(
            JObject jsonObject,
            string parameter)
        {
            // Substring relies on the dispatcher having already checked the prefix;
            // "[mansys].ldapPassword" yields "ldapPassword". Unlike the login and test-connection
            // variants, this method has no guards, no log on skip and no try block, so exceptions
            // reach the caller's catch.
            string paramToProcess = parameter.Substring(ManSysParameterPrefix.Length);

            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"Processing metadata attribute '{paramToProcess}' (reqested as '{parameter}')",
                GetFullMethodName());

            // Check if the attribute value is in 'attributes' attribute (mandatory).
            if (jsonObject.SelectToken("attributes") is not JArray attributes)
            {
                return;
            }

            // Loop through the attribute metaData values
            foreach (var attribute in attributes)
            {
                // Looking for `metaData` attribute to extract attribute values.
                if (attribute["metaData"] is JToken metaData)
                {
                    // The property lookup on metaData is case-sensitive even though the prefix
                    // match was not. Only string values are encrypted, and a missing or non-string
                    // value is passed over without logging.
                    if (metaData[paramToProcess] is JToken metaDataParameterToken &&
                        metaDataParameterToken.Type == JTokenType.String)
                    {
                        // Convert to SecureString immediately
                        string originalValue = metaDataParameterToken.ToString();
                        string encryptedValue = ConvertToSecureString(originalValue);

                        // Replace value inline
                        metaData[paramToProcess] = encryptedValue;
                    }
                }
            }
        }

        /// <summary>
        /// Walks attributes[*].metaData.attributes[*], compares each entry's "name" to the suffix
        /// case-insensitively, and sends every match to ProcessAttributeValues; for example,
        /// "[mansys.attributes].password" matches an entry named "Password". The prefix is 20
        /// characters long.
        /// </summary>
        private void ProcessMetadataNestedAttribute(JObject jsonObject, string parameter)
        {
            // Parameter search is case insensetive.
            string paramToProcess = parameter.Substring(ManSysAttributePrefix.Length);
            _logManager?.LogDataOrNonDebugBroadcast(
                Enums.LogLevel.Debug,
                $"Processing metadata attribute '{paramToProcess}' (reqested as '{parameter}')",
                GetFullMethodName());

            JArray attributesArray = jsonObject.SelectToken("attributes") as JArray;
            if (attributesArray == null)
            {
                return;
            }

            foreach (var attributes in attributesArray)
            {
                // SelectToken follows the dotted path and yields null when metaData or its
                // attributes property is missing, and the as cast turns a non-array into null, so
                // such elements are skipped.
                JArray nestedAttributesArray = attributes.SelectToken("metaData.attributes") as JArray;
                if (nestedAttributesArray != null)
                {
                    foreach (var attribute in nestedAttributesArray)
                    {
                        if (string.Equals(attribute["name"]?.ToString(), paramToProcess, StringComparison.OrdinalIgnoreCase))
                        {
                            ProcessAttributeValues(attribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process a `values` json array
        /// </summary>
        /// <param name="attribute">Attribute containing the valies</param>
        private void ProcessAttributeValues(JToken attribute)
        {
            // Encrypts the "value" of every cell in the "values" array; for example,
            // [{"value":"a"},{"value":5}] becomes [{"value":"<hex of a>"},{"value":5}]. A missing
            // or non-array "values" leaves the attribute untouched.
            if (attribute["values"] is JArray valuesArray)
            {
                foreach (var valueCell in valuesArray)
                {
                    // Each cell is indexed by name, so a cell that is not a JSON object makes this
                    // throw. With no try here, the exception reaches the top-level catch.
                    var valueAttribute = valueCell["value"];
                    if (valueAttribute != null &&
                        valueAttribute.Type == JTokenType.String)
                    {
                        string originalValueAttribute = valueAttribute.ToString();
                        string encryptedValueAttribute = ConvertToSecureString(originalValueAttribute);
                        // The value is written back through the cell rather than through the
                        // token, which replaces the old string token with the encrypted one.
                        valueCell["value"] = encryptedValueAttribute;
                    }
                }
            }
        }
    }
}
