/*
 * Defines the WCF contract: five operations taking strings, an enum, a Guid, DataContract1 values
 * or arrays, and the data types those operations exchange.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace WCFServiceLibrary1
{
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        string MyOperation1(string myValue, Test grade);

        [OperationContract]
        string MyOperation2(DataContract1 dataContractValue);

        [OperationContract]
        DataContract1 MyOperation3(DataContract1[] dataContractValue);

        [OperationContract]
        string MyOperation4(string[] dataContractValue);

        [OperationContract]
        Guid MyOperation5(Guid id);

    }
    /// <summary>
    /// With no contract attributes, this is serialized by member name, so renaming A or B changes
    /// the wire format.
    /// </summary>
    public enum Test
    {
        A,
        B
    }

    [DataContract]
    public class DataContract1
    {
        private string firstName;
        private string lastName;

        /// <summary>
        /// The attributes sit on the properties, so serialization goes through these accessors
        /// rather than the fields.
        /// </summary>
        [DataMember]
        public string FirstName
        {
          get { return firstName; }
          set { firstName = value; }
        }
 
        [DataMember]
        public string LastName
        {
          get { return lastName; }
          set { lastName = value; }
        }

    }

}
