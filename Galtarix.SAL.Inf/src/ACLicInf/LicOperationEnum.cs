namespace ACLicInf {
	//********************************************************************************
	/// <summary>
	/// The licensing engine's operations, sent to Execute2 by number. None is named in this code.
	/// </summary>
	public enum LicOperationEnum {
	}
}
