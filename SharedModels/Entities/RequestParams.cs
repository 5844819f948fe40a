/*
 * Defines the parameter set that identifies a request: its identity, target system, audit and sync
 * links, correlation id and reply queue. Values can only be set from outside through the public
 * constructor, all at once, or one by one through the nested builder. The builder fills a single
 * private instance through the private setters and hands it back from Build. No value is checked
 * or required, so any property can stay null.
 */
namespace SharedModels.Entities
{
    public class RequestParams
    {
        public string RequestId { get; private set; }
        public string IdentityValue { get; private set; }
        public string ObjType { get; private set; }
        public string ManagedSystemId { get; private set; }
        public string ApplicationID { get; private set; }
        public string ParentAuditLogId { get; private set; }
        public string ProvisionRequestId { get; private set; }
        public string RequestCreatedForSyncId { get; private set; }
        public string TypeId { get; private set; }
        public string CorrelationID { get; private set; }
        public string QueueName { get; private set; }

        /// <summary>
        /// Parameterless and private so only the nested builder can create an empty instance to
        /// fill in.
        /// </summary>
        private RequestParams()
        {
        }

        /// <summary>
        /// All eleven values are positional strings of the same type, so swapping two arguments
        /// still compiles; callers must keep this parameter order.
        /// </summary>
        public RequestParams(string requestId,
            string identityValue,
            string objType,
            string managedSystemId,
            string applicationID,
            string parentAuditLogId,
            string provisionRequestId,
            string requestCreatedForSyncId,
            string typeId,
            string correlationID,
            string queueName
            )
        {
            this.IdentityValue = identityValue;
            this.ObjType = objType;
            this.ManagedSystemId = managedSystemId;
            this.ApplicationID = applicationID;
            this.ParentAuditLogId = parentAuditLogId;
            this.ProvisionRequestId = provisionRequestId;
            this.RequestCreatedForSyncId = requestCreatedForSyncId;
            this.RequestId = requestId;
            this.TypeId = typeId;
            this.CorrelationID = correlationID;
            this.QueueName = queueName;
        }

        /// <summary>
        /// Nested so it can reach the private constructor and private setters. Each setter writes
        /// straight into the held instance and returns the builder for chaining; calling one twice
        /// keeps the last value.
        /// </summary>
        public class RequestParamsBuilder
        {
            /// <summary>
            /// Created once per builder; every setter and Build share this same object.
            /// </summary>
            private RequestParams requestParams = new RequestParams();

            public virtual RequestParamsBuilder SetRequestId(string requestId)
            {
                requestParams.RequestId = requestId;
                return this;
            }
            public virtual RequestParamsBuilder SetIdentityValue(string identityValue)
            {
                requestParams.IdentityValue = identityValue;
                return this;
            }
            public virtual RequestParamsBuilder SetObjType(string objType)
            {
                requestParams.ObjType = objType;
                return this;
            }
            public virtual RequestParamsBuilder SetManagedSystemId(string managedSystemId)
            {
                requestParams.ManagedSystemId = managedSystemId;
                return this;
            }
            public virtual RequestParamsBuilder SetApplicationID(string applicationID)
            {
                requestParams.ApplicationID = applicationID;
                return this;
            }
            public virtual RequestParamsBuilder SetParentAuditLogId(string parentAuditLogId)
            {
                requestParams.ParentAuditLogId = parentAuditLogId;
                return this;
            }
            public virtual RequestParamsBuilder SetProvisionRequestId(string provisionRequestId)
            {
                requestParams.ProvisionRequestId = provisionRequestId;
                return this;
            }
            public virtual RequestParamsBuilder SetRequestCreatedForSyncId(string requestCreatedForSyncId)
            {
                requestParams.RequestCreatedForSyncId = requestCreatedForSyncId;
                return this;
            }

            /// <summary>
            /// Stores its argument, named replyToUrl, in QueueName.
            /// </summary>
            public virtual RequestParamsBuilder SetQueueName(string replyToUrl)
            {
                requestParams.QueueName = replyToUrl;
                return this;
            }

            public virtual RequestParamsBuilder SetTypeID(string typeId)
            {
                requestParams.TypeId = typeId;
                return this;
            }

            public virtual RequestParamsBuilder SetCorrelationID(string correlationId)
            {
                requestParams.CorrelationID = correlationId;
                return this;
            }

            /// <summary>
            /// Returns the held instance itself rather than a new one, so two Build calls give the
            /// same object, and setters called after Build change an object already handed out.
            /// </summary>
            public virtual RequestParams Build() { return requestParams; }
        }
    }
}
