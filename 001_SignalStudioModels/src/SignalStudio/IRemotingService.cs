using System.ServiceModel;

namespace SignalStudio
{
    /// <summary>
    /// The remote control contract of the model tree, served over a named pipe by <see cref="RemotingService"/>.
    /// </summary>
    [ServiceContract]
    public interface IRemotingService
    {
        [OperationContract]
        void AddTypeName(string shortName, string fullName);

        [OperationContract]
        string[] GetMemberNames(string path);

        [OperationContract]
        string ReadError();

        [OperationContract]
        void Clear();

        [OperationContract]
        string GetPropertyTypeName(string path);

        /// <summary>
        /// Values travel as object, so only types the service contract can serialize, such as
        /// primitives, strings and enums, get across the pipe.
        /// </summary>
        [OperationContract]
        object GetValue(string path);

        [OperationContract]
        void SetValue(string path, object value);

        [OperationContract]
        object Invoke(string path, object[] parameters);
    }
}
