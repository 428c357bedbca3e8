/*
 * Holds a byte sequence to compare against and an answer pointer, which is zero when the short
 * constructor is used.
 */
namespace caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo
{
  public class Compare
  {
    public byte[] ToCompare;
    public int AnswerPointer;
    public Compare(byte[] _toCompare, int _pointer)
    {
      ToCompare = _toCompare; AnswerPointer = _pointer;
    }
    public Compare(byte[] _toCompare)
      : this(_toCompare, 0)
    { }
  }
}
