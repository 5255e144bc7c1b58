/*
 * Exposes internals to an assembly named tests and declares two empty marker attributes that carry
 * no data.
 */
using System;
using System.Runtime ;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("tests")]

namespace garvetraData1.Client.Attributes.AssemblyAttributes 
{

internal class VersionTagAttribute: System.Attribute 
{
	public VersionTagAttribute(): base()
	{
		 ;			
	}
}



internal class ProductTagAttribute:System.Attribute 
{
	public  ProductTagAttribute(): base()
	{
		 ;			
	}
}





}
