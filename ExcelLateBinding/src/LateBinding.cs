namespace ExcelLateBinding
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
	/// Late binding.
	/// Provides methods for simple late binding
    /// </summary>
	public static class LateBinding
    {
        /// <summary>
		/// Retrieves a running instance of the specified application.
		/// </summary>
		/// <param name="appName">The application name (so called programmatic identifier)</param>
		public static object GetInstance(string appName)
        {
            // Throws COMException when no instance is registered in the running object table.
            return Marshal.GetActiveObject(appName);
        }

        /// <summary>
		/// Creates a (new) instance of the specified application.
		/// </summary>
		/// <param name="appName">The application name (so called programmatic identifier)</param>
        public static object CreateInstance(string appName)
        {
            // CreateObject throws for an unregistered ProgID.
            return Microsoft.VisualBasic.Interaction.CreateObject(appName);
        }

        /// <summary>
		/// Retrieves a running instance of the specified application or creates one (depending on).
		/// </summary>
		/// <param name="appName">The application name (so called programmatic identifier)</param>
        public static object GetOrCreateInstance(string appName)
        {
            // Any failure to attach, not only "not running", falls back to starting a new process.
            try { return GetInstance(appName); }
            catch { return CreateInstance(appName); }
        }

        /// <summary>
        /// Releases the instance of the specified COM object. (RCW of an object)
        /// </summary>
        /// <param name="obj">An instance of the application</param>
        public static void ReleaseInstance(this object obj)
        {
            // This drops only this wrapper's reference; intermediate objects from Get chains keep
            // their own references until they are finalized.
            if (Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
            // IMPORTANT: make sure all references to Excel ar set to null. Otherwise not all Excel instances are closed!
        }

        /// <summary>
        /// Gets the value of the specified property of the object. 
        /// </summary>
        /// <param name="obj">The object handle</param>    
        /// <param name="propName">The name of the property</param>        
        /// <param name="parameter">Array with parameter/s</param>
        public static object Get(this object obj, string propName, params object[] parameter)
        {
            // The extra parameters become indexed-property arguments, as in Item(row, column) or
            // Range(a, b).
            return obj.GetType().InvokeMember(propName, BindingFlags.GetProperty, null, obj, parameter);
        }

        /// <summary>
        /// Sets the value of the specified property of the object.
        /// </summary>
        /// <param name="obj">The object handle</param> 
        /// <param name="propName">The name of the property</param>
        /// <param name="parameter">Array with parameter/s (last one should always be the value to be set)</param>
        public static void Set(this object obj, string propName, params object[] parameter)
        {
            // The value goes last; with more than one argument the earlier ones are property
            // indexes.
            obj.GetType().InvokeMember(propName, BindingFlags.SetProperty, null, obj, parameter);
        }

        /// <summary>
        /// Invokes the specified method of the object.
        /// </summary>
        /// <param name="obj">The object handle</param> 
        /// <param name="methName">The name of the method</param>
        /// <param name="parameter">Array with parameter/s</param>
        public static object Invoke(this object obj, string methName, params object[] parameter)
        {
            // Type.Missing in the arguments makes COM use the method's default for that optional
            // parameter.
            return obj.GetType().InvokeMember(methName, BindingFlags.InvokeMethod, null, obj, parameter);
        }
    }
}
