/*
 * One news entry; the body is fetched with GetBody instead of being held in a property.
 */
using System;

namespace BraneTro.DataSource
{
	public interface INewsItem
	{
		string Id { get; }
		DateTime Date { get; }
		string Provider { get; }
		string Subject { get; }
		string Topic { get; }
		bool IsImportant { get; }
		string GetBody();
	}
}
