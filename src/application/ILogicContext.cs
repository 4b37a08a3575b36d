namespace track.application.Interfaces
{
    /// <summary>
    /// The calling program's logic context, handed to UnikpeopleApi; the clients call none of its members.
    /// </summary>
    public interface ILogicContext
    {
    }
}
