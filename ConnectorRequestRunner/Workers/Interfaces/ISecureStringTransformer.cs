using System.Collections.Generic;

namespace ConnectorRequestRunner.Workers.Interfaces
{
    public interface ISecureStringTransformer
    {
        string SerializeSecureStingJsonParams(string json, IEnumerable<string> parameterSet);
    }
}
