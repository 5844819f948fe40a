/*
 * Contract that takes JSON and a set of parameter names and returns a string.
 */
using System.Collections.Generic;

namespace ConnectorRequestRunner.Workers.Interfaces
{
    public interface ISecureStringTransformer
    {
        string SerializeSecureStringJsonParams(string json, IEnumerable<string> parameterSet);
    }
}
