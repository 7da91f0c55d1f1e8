/// <summary>
/// Holds the _Encapsulations column names as string constants, so code can refer to them without
/// repeating literals.
/// </summary>
public class EncapsulatorFieldNames{
    //Reserved names for _Encapsulations
    public const string enc_ID = "enc_ID";
    public const string enc_Kind = "enc_Kind";
    
    public const string enc_Name = "enc_Name";
    public const string enc_Desc = "enc_Desc";
    public const string enc_Command = "enc_Command";

    public EncapsulatorFieldNames() { }
}
