// Stand-in for Spring.Web and Spring.Web.Mvc (not served): the page, master page and application
// bases that the project's web files derive from, each reaching the registered application context.
using Spring.Context;
using Spring.Context.Support;

namespace Spring.Web.UI
{
    public class Page : System.Web.UI.Page
    {
        public IApplicationContext ApplicationContext => ContextRegistry.GetContext();
    }

    public class MasterPage : System.Web.UI.MasterPage
    {
        public IApplicationContext ApplicationContext => ContextRegistry.GetContext();
    }
}

namespace Spring.Web.Mvc
{
    public class SpringMvcApplication : System.Web.HttpApplication
    {
    }
}
