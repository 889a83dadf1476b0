/*
 * Holds a settings version string and two polling integers as public fields, with no validation.
 */
using System;

namespace Schnellstarter
{
	public class Settings
	{
		public String settingsVersion;

		public int pollingInterval;
		public int pollingTimeout;
	}
}
