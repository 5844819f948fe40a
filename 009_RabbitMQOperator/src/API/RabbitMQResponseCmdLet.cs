using ConfigManager;
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;
using System.Management.Automation;

namespace RabbitMQOperator.API
{
    [Cmdlet(VerbsCommunications.Send, "ToLorneTix")]
    public class RabbitMQResponseCmdLet : Cmdlet
    {
        [Parameter]
        public string UserResult { get; set; }

        [Parameter]
        public string GroupResult { get; set; }

        [Parameter(Mandatory = true)]
        public string RequestParamsJson { get; set; }

        [Parameter(Mandatory = true)]
        public string Operation { get; set; }
    }
}
