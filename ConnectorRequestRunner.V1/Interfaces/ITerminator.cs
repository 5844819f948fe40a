namespace ConnectorRequestRunner.Interfaces
{
    public interface ITerminator
    {
        bool IsTerimnated { get; }

        void Terminate(int code);
    }
}
