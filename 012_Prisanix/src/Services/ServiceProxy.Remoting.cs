/*
 * Routes calls made on a proxy of type T to a BaseService through .NET Remoting's RealProxy. Each
 * call builds a context named after the called method, copies arguments into it by
 * case-insensitive parameter name and invokes the service. The returned context is then turned
 * back into a return message, either as a whole or through its result-flagged parameters.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Prisanix.Services
{
    public class ServiceProxy<T> : RealProxy
    {
        private readonly BaseService service = null;

        /// <summary>
        /// The base constructor receives typeof(T), so the proxy stands in for T.
        /// </summary>
        public ServiceProxy(BaseService service) : base(typeof(T)) 
        {
            this.service = service;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var callMessage = (IMethodCallMessage)msg;
            var context = this.service.CreateContext(callMessage.MethodName);

            MethodContext extContext;

            for (int i = 0; i < callMessage.ArgCount; i++)
            {
                var paramName = callMessage.GetArgName(i);
                // Arguments whose name has no match in the context metadata are skipped.
                var param = context.MetaData.Params.FirstOrDefault(b => b.Name.Equals(paramName, System.StringComparison.OrdinalIgnoreCase));
                if (param != null)
                {
                    context[param.Name].SetValue(callMessage.Args[i]);
                }
            }
            extContext = this.service.Invoke(context);

            // Methods declared to return MethodContext get the whole returned context, and their
            // arguments come back unchanged.
            if (((MethodInfo)callMessage.MethodBase).ReturnType == typeof(MethodContext))
            {
                return new ReturnMessage(extContext, callMessage.Args, callMessage.Args.Length, callMessage.LogicalCallContext, callMessage);
            }
            if (extContext.MetaData.Params.Any(b => b.IsResult))
            {
                object retObject = null;
                // The return value is taken from a parameter named Result, in any case, and stays
                // null without one.
                var parameter = extContext.MetaData.Params.FirstOrDefault(b => b.Name.Equals("Result", System.StringComparison.OrdinalIgnoreCase));
                if (parameter != null)
                {
                    retObject = extContext[parameter.Name].GetValue();
                }

                var args = callMessage.Args.ToArray();

                for (int i = 0; i < callMessage.ArgCount; i++)
                {
                    var paramName = callMessage.GetArgName(i);
                    var param = context.MetaData.Params.FirstOrDefault(b => b.Name.Equals(paramName, System.StringComparison.OrdinalIgnoreCase));
                    // Only result-flagged parameters overwrite their argument slot, so these
                    // values reach ref or out arguments.
                    if (param != null && param.IsResult)
                    {
                        args[i] = extContext[param.Name].GetValue();
                    }
                }

                return new ReturnMessage(retObject, args, callMessage.Args.Length, callMessage.LogicalCallContext, callMessage);

            }
            // Without any result-flagged parameter, the response carries no value from the
            // service.
            return new MethodResponse(null, callMessage);
        }
    }
}
