using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Description;

namespace Wua.Core.Svc.Contract
{
    /// <summary>
    /// Hands each operation's known types to its serializer. Mono's formatter leaves
    /// [ServiceKnownType] out, so object data of a custom type would not serialize without it.
    /// </summary>
    public class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription _operation;

        public KnownTypesSerializerBehavior(OperationDescription operation) : base(operation)
        {
            _operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, _operation.KnownTypes);
        }

        /// <summary>
        /// Replaces the serializer behavior of every operation of the endpoint's contract. Must run
        /// before the host opens or the channel is created.
        /// </summary>
        public static ServiceEndpoint AddTo(ServiceEndpoint endpoint)
        {
            foreach (var operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesSerializerBehavior(operation));
            }

            return endpoint;
        }
    }
}
