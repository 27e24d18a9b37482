/*
 * Declares small value types for sequences and packages, plus a step-callback delegate.
 */
using base_level;
using Newtonsoft.Json;

namespace priviTec
{
	public struct updateSequence
	{
		public string sequenceName;
	}

	public struct package
	{
		public string fileName;

	}

	public delegate void ProcessStepHandler(object sender,object e);

}
