// Stand-in for Xamarin.Mac's Foundation (macOS only; not this product's code): NSObject and the attributes that
// name classes and methods to Objective-C. There is no Objective-C runtime here: work sent to the main thread runs
// on the stand-in's main run loop, and a selector reaches the method exported under that name.
using System;
using System.Linq;
using System.Reflection;
using ObjCRuntime;

namespace Foundation
{
	public class NSObject
	{
		public virtual void AwakeFromNib()
		{
		}

		public void BeginInvokeOnMainThread(Action action)
		{
			MainRunLoop.Post(action);
		}

		/// <summary>Sends the selector on the main run loop's next turn (the delay callers give is 0).</summary>
		public void PerformSelector(Selector selector, NSObject withObject, double delay)
		{
			BeginInvokeOnMainThread(() =>
			{
				if (!PerformExport(selector.Name, selector.Name.EndsWith(":") ? new object[] { withObject } : new object[0]))
				{
					throw new InvalidOperationException("Unrecognized selector sent to " + GetType() + ": " + selector.Name);
				}
			});
		}

		/// <summary>Calls the method exported under the selector, as Objective-C would; false when there is none.</summary>
		internal bool PerformExport(string selector, params object[] arguments)
		{
			var method = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.FirstOrDefault(m => m.GetCustomAttributes(typeof(ExportAttribute), true).Cast<ExportAttribute>().Any(e => e.Selector == selector));
			if (method == null)
			{
				return false;
			}
			method.Invoke(this, arguments);
			return true;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector)
		{
			Selector = selector;
		}

		public string Selector { get; }
	}
}
