/*
 * Declares two string lookups, registered per request scope by the sample application.
 */
using System;

namespace QuaraDor.Practices.LayerSupportClasses.ServiceLayer
{
    public interface IServicePath
    {
        String ProjectBaseURL();
        String WebRootPath();
    }
}
