using System;
using System.Runtime ;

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
