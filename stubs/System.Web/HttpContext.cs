// Stand-in for System.Web (ASP.NET on .NET Framework), which does not exist on net10.
// EntidadesBase reads HttpContext.Current.Application["LockMotorBD"] when a component is built without the class
// name of the database engine handler; the caller (the web application, here the example and the tests) sets it at
// its start. Only that is offered: one process-wide application state.
using System.Collections.Concurrent;

namespace System.Web
{
    public class HttpContext
    {
        public static HttpContext Current { get; } = new HttpContext();

        public HttpApplicationState Application { get; } = new HttpApplicationState();
    }

    public class HttpApplicationState
    {
        private readonly ConcurrentDictionary<string, object> mValores = new ConcurrentDictionary<string, object>();

        public object this[string pNombre]
        {
            get { object vValor; return mValores.TryGetValue(pNombre, out vValor) ? vValor : null; }
            set { mValores[pNombre] = value; }
        }
    }
}
