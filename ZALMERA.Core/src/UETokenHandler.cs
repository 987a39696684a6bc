/*
 * Declares the delegate that evaluates one bytecode token within an interpreter frame, plus
 * primitive shape kinds.
 */
using static ZALMERA.UEScript.UEInterpreter;
using static UELib.Core.UStruct.UByteCodeDecompiler;

namespace ZALMERA.UEScript;

public enum UEPrimitiveKind
{
    Cylinder,
    OrientedCylinder,
    Box,
    Mesh,
    Brush,
}

public delegate UEEvalResult UETokenHandler(UEInterpreter interp, UEFrame frame, Token tok);
