/*
 * Exception type derived from ApplicationException, with only a parameterless constructor.
 */
#region Using Directives

using System;
using System.Configuration;

#endregion Using Directives

namespace MagicLogFrx.Exceptions
{
    public class ConfigurationException : ApplicationException
    {
        public ConfigurationException() { }
    }
} 
