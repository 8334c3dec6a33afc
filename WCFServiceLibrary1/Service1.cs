/*
 * Implements the contract by echoing input: a greeting, the first array element, or the same Guid.
 */
using System;

namespace WCFServiceLibrary1 {

    /// <summary>
    /// Single mode matches Program passing a ready instance to ServiceHost; that one object serves
    /// all calls.
    /// </summary>
    [System.ServiceModel.ServiceBehaviorAttribute(InstanceContextMode=System.ServiceModel.InstanceContextMode.Single)]
    public class Service1 : IService1 {
        public string MyOperation1(string myValue,Test grade) {
            return "Hello: " + myValue + " I got an "+grade;
        }

        public string MyOperation2(DataContract1 dataContractValue)
        {
            return "Hello: " + dataContractValue.FirstName;
        }

        public DataContract1 MyOperation3(DataContract1[] dataContractValue)
        {
            // An empty array throws here.
            return dataContractValue[0];
        }

        public string MyOperation4(string[] values)
        {
            return values[0];
        }

        public Guid MyOperation5(Guid id)
        {
            return id;
        }
    }
}
