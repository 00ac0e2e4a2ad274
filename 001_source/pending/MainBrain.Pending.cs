// TEMPORARY, not part of the product: lets this branch build before ui.brain.Brains.MainBrain lands
// (src/ZenteVanShared/Brains/MainBrain.cs, written in another issue). ZenteVan.csproj compiles this file only while
// that file is missing; delete this folder once MainBrain is merged.
using System;
using Dalvabex.Common.Infrastructure;
using ui.brain.ProtectionService;

namespace ui.brain.Brains
{
	public class MainBrain : BrainBase, IBrain, IDisposable
	{
		public MainBrain(LoggingContext loggingContext, IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
			: base(loggingContext, protectionService, brainApplicationContext)
		{
		}

		void IDisposable.Dispose()
		{
		}
	}
}
