using CalraRix.Pdf.Core;

namespace CalraRix.Pdf.Core.Navigation;

/// <summary>The browse/find step kinds.</summary>
public enum PageStep { First, Previous, Next, Last, Back, Find }
