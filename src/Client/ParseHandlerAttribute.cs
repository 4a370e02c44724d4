#region References
using System;
using System.Reflection;
#endregion

namespace TordaVan.Patch.Client
{
	/// <summary>
	/// Names a static method, public or private, of the form Boolean Method(String, out ValueType)
	/// that parses an option's text.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public sealed class ParseHandlerAttribute : Attribute
	{
		public Type Type { get; private set; }
		public String Method { get; private set; }
		public Type ValueType { get; private set; }

		public ParseHandlerAttribute(Type type, String method)
			: this(type, method, type)
		{ }

		public ParseHandlerAttribute(Type type, String method, Type valueType)
		{
			Type = type;
			Method = method;
			ValueType = valueType;
		}

		public Boolean Handle(String input, out Object value)
		{
			var method = Type.GetMethod(Method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
				new[] { typeof(String), ValueType.MakeByRefType() }, null);

			var args = new Object[] { input, null };
			var result = (Boolean)method.Invoke(null, args);

			value = args[1];
			return result;
		}
	}
}
