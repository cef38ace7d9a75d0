/*
 * Creates a temporary Rhino display mode from an INI description. CreateTempFlatColorDisplayMode
 * drives the sequence. First, CreateTempFlatColorINIFile takes the text from
 * FlatColorDispmodeIniString with a fresh GUID substituted and writes it to the temp folder. The
 * file is then imported through DisplayModeDescription.ImportFromFile, and
 * RemoveTempFlatColorINIFile deletes it whether or not the import succeeded. Errors from the
 * import and from removal reach the caller as PseudorandomDispmodeException, while errors raised
 * while writing the file propagate unchanged.
 */
using System;
using System.IO;

using Rhino.Display;

namespace PseudorandomForRhino
{
    internal class UtilsDisplayMode
    {
        /// <summary>
        /// Exception type for this helper. The wrapping sites pass only the message text of the
        /// underlying error, so that error's type and stack trace are not kept as InnerException.
        /// </summary>
        public class PseudorandomDispmodeException : Exception
        {
            public PseudorandomDispmodeException() { }
            public PseudorandomDispmodeException(string message) : base(message) { }
            public PseudorandomDispmodeException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Returns true on success, with the new mode's id written into displayModeId. On failure
        /// it throws instead of returning false, so callers must catch
        /// PseudorandomDispmodeException rather than test the result.
        /// </summary>
        public static bool CreateTempFlatColorDisplayMode(ref Guid displayModeId)
        {
            // Both placeholders are overwritten by CreateTempFlatColorINIFile before they are
            // read.
            var fPath = "";
            var guidStr = "";
            // This call sits outside the try, so if writing the file fails, that exception
            // propagates unwrapped and no removal is attempted.
            CreateTempFlatColorINIFile(ref fPath, ref guidStr);

            try
            {
                displayModeId = DisplayModeDescription.ImportFromFile(fPath);
                // The file is only needed for the import, so it is deleted straight afterwards. If
                // this removal throws, the catch below runs with the import already done and
                // displayModeId already set.
                RemoveTempFlatColorINIFile(fPath);
                return true;
            }
            catch (Exception err)
            {
                // Cleanup also runs on failure. If this call itself throws, its
                // PseudorandomDispmodeException leaves the method in place of the wrapped import
                // error below.
                RemoveTempFlatColorINIFile(fPath);
                throw new PseudorandomDispmodeException($"Unable to create temporary display mode: {err.Message}.");
            }
        }

        /// <summary>
        /// Always returns true when it returns; the results come back through the ref parameters,
        /// and file-system errors from WriteAllText propagate to the caller.
        /// </summary>
        public static bool CreateTempFlatColorINIFile(ref string fPath, ref string guidStr)
        {
            // A new GUID per call keeps both the temp file name and the INI section names unique,
            // so repeated calls do not overwrite each other's files.
            Guid newGuid = Guid.NewGuid();
            var newGuidStr = newGuid.ToString();

            var iniString = FlatColorDispmodeIniString(newGuidStr);
            // The file is written into the folder returned by Path.GetTempPath and named after the
            // same GUID that is inserted into the section headers.
            string tempDispmodePath = Path.Combine(Path.GetTempPath(), $"{newGuidStr}.ini");

            // WriteAllText creates the file or overwrites an existing one; its default encoding is
            // UTF-8 without a byte-order mark.
            File.WriteAllText(tempDispmodePath, iniString);

            fPath = tempDispmodePath;
            guidStr = newGuidStr;
            return true;
        }

        /// <summary>
        /// A missing file counts as a failure. The generic exception thrown below is caught here
        /// and rewrapped, so every failure leaves as PseudorandomDispmodeException, carrying the
        /// original message text inside its own.
        /// </summary>
        public static bool RemoveTempFlatColorINIFile(string fPath)
        {
            try
            {
                if (File.Exists(fPath))
                {
                    File.Delete(fPath);
                }
                else
                {
                    throw new Exception($"File does not exist {fPath}");
                }

                return true;
            }
            catch (Exception err)
            {
                throw new PseudorandomDispmodeException($"Unable to remove temporary display mode file: {err.Message}.");
            }
        }

        /// <summary>
        /// Returns the full INI text for the mode, with every [[GUID]] token replaced by guidString
        /// through an ordinal replace. Only the section headers contain the token; the other GUID
        /// values in the text stay fixed. Readable flags in the template turn off the grid, axes,
        /// curves, points, text, annotations, isocurves and shadows, keep edges on, and ignore
        /// object materials. The mode's Name field is TEMPORARY.
        /// </summary>
        public static string FlatColorDispmodeIniString(string guidString)
        {
            // The verbatim literal keeps each line's leading indentation as part of the text and
            // leaves backslashes literal, which the nested section paths rely on.
            return (@"[DisplayMode\[[GUID]]]
      SupportsShadeCmd=y
      SupportsShading=y
      SupportsStereo=y
      AddToMenu=y
      AllowObjectAssignment=y
      ShadedPipelineRequired=y
      WireframePipelineRequired=y
      PipelineLocked=n
      Order=10
      DerivedFrom=8bc8debe-c83b-4c47-b13c-9db074510cac
      Name=TEMPORARY
      XrayAllObjects=n
      IgnoreHighlights=n
      DisableConduits=n
      DisableTransparency=n
      BBoxMode=0
      RealtimeDisplayId=00000000-0000-0000-0000-000000000000
      PipelineId=952b2830-ce8a-4b4f-935a-8cd570d162c7
      [DisplayMode\[[GUID]]\View settings]
      UseDocumentGrid=n
      DrawGrid=n
      DrawAxes=n
      DrawZAxis=n
      DrawWorldAxes=n
      ShowGridOnTop=n
      ShowTransGrid=n
      BlendGrid=n
      GridTrans=60
      DrawTransGridPlane=n
      GridPlaneTrans=90
      PlaneVisibility=0
      AxesPercentage=100
      PlaneUsesGridColor=n
      GridPlaneColor=0,0,0
      WorldAxesColor=0
      WxColor=150,75,75
      WyColor=75,150,75
      WzColor=0,0,150
      GroundPlaneUsage=1
      CustomGroundPlaneShow=n
      CustomGroundPlaneAltitude=0
      CustomGroundPlaneAutomaticAltitude=y
      CustomGroundPlaneShadowOnly=y
      LinearWorkflowUsage=1
      CustomLinearWorkflowPreProcessColors=n
      CustomLinearWorkflowPreProcessTextures=n
      CustomLinearWorkflowPostProcessFrameBuffer=n
      CustomLinearWorkflowPreProcessGamma=1
      CustomLinearWorkflowPostProcessGamma=1
      FillMode=2
      SolidColor=0,0,0
      GradTopLeft=200,200,200
      GradBotLeft=140,140,140
      GradTopRight=200,200,200
      GradBotRight=140,140,140
      BackgroundBitmap=
      StereoModeEnabled=0
      StereoSeparation=1
      StereoParallax=1
      AGColorMode=0
      AGViewingMode=0
      FlipGlasses=n
      ShowClippingPlanes=n
      ClippingShowXSurface=y
      ClippingShowXEdges=y
      ClippingClipSelected=y
      ClippingShowCP=y
      ClippingSurfaceUsage=0
      ClippingEdgesUsage=0
      ClippingCPUsage=0
      ClippingCPTrans=95
      ClippingEdgeThickness=3
      ClippingSurfaceColor=128,128,128
      ClippingEdgeColor=0,0,0
      ClippingCPColor=255,255,255
      HorzScale=1
      VertScale=1
      [DisplayMode\[[GUID]]\Shading]
      CullBackfaces=n
      ShadeVertexColors=n
      SingleWireColor=n
      WireColor=0,0,0
      ShadeSurface=y
      UseObjectMaterial=n
      UseObjectBFMaterial=n
      BakeTextures=y
      ShowDecals=y
      SurfaceColorWriting=y
      ShadingEffect=0
      ParallelLineWidth=2
      ParallelLineSeparation=3
      ParallelLineRotation=0
      [DisplayMode\[[GUID]]\Shading\Material]
      UseBackMaterial=y
      FrontIsCustom=n
      BackIsCustom=n
      [DisplayMode\[[GUID]]\Shading\Material\Front Material]
      FlatShaded=n
      OverrideObjectColor=n
      OverrideObjectTransparency=y
      OverrideObjectReflectivity=y
      Diffuse=255,255,255
      Shine=0
      Specular=255,255,255
      Transparency=0
      Reflectivity=0
      ShineIntensity=100
      Luminosity=0
      [DisplayMode\[[GUID]]\Shading\Material\Front Material\EmapTexture]
      Filename=rhino_shaded_mode_emap_background.png
      TextureID=00000000-0000-0000-0000-000000000000
      BlendAmount=0.3
      Mode=3
      Type=86
      WrapU=0
      WrapV=0
      WrapW=0
      MagFilter=1
      MinFilter=1
      TextureOn=y
      Transform=1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1
      [DisplayMode\[[GUID]]\Shading\Material\Back Material]
      FlatShaded=n
      OverrideObjectColor=n
      OverrideObjectTransparency=y
      OverrideObjectReflectivity=y
      Diffuse=1,1,1
      Shine=0
      Specular=255,255,255
      Transparency=0
      Reflectivity=0
      ShineIntensity=100
      Luminosity=0
      [DisplayMode\[[GUID]]\Lighting]
      ShowLights=n
      UseHiddenLights=n
      UseLightColor=n
      LightingScheme=0
      Luminosity=0
      AmbientColor=25,25,25
      LightCount=3
      Light1Direction=1,5,-15
      Light1Color=190,190,190
      Light1Specular=64,64,64
      Light2Direction=-10,5,2
      Light2Color=128,128,128
      Light2Specular=32,32,32
      Light3Direction=1,-4,0
      Light3Color=128,128,128
      Light3Specular=64,64,64
      CastShadows=n
      ShadowMapSize=2048
      SkylightShadowQuality=4
      NumSamples=4
      ShadowMapType=2
      ShadowBitDepth=32
      ShadowColor=0,0,0
      ShadowIntensity=100
      ShadowBias=10,12,0
      ShadowBlur=0
      TransparencyTolerance=40
      PerPixelLighting=n
      ShadowClippingUsage=0
      ShadowClippingRadius=0
      [DisplayMode\[[GUID]]\Objects]
      CPSolidLines=n
      CPSingleColor=n
      CPHidePoints=n
      CPHideSurface=n
      CPHighlight=y
      CPHidden=n
      nCPWireThickness=1
      nCVSize=3
      eCVStyle=102
      CPColor=0,0,0
      GhostLockedObjects=n
      LockedTrans=50
      LockedUsage=2
      LockedColor=100,100,100
      LockedObjectsBehind=n
      LayersFollowLockUsage=n
      [DisplayMode\[[GUID]]\Objects\Surfaces]
      SurfaceKappaHair=n
      HighlightSurfaces=n
      ShowIsocurves=n
      IsoThicknessUsed=n
      IsocurveThickness=1
      IsoUThickness=1
      IsoVThickness=1
      IsoWThickness=1
      SingleIsoColor=n
      IsoColor=0,0,0
      IsoColorsUsed=n
      IsoUColor=0,0,0
      IsoVColor=0,0,0
      IsoWColor=0,0,0
      IsoPatternUsed=n
      IsocurvePattern=-1
      IsoUPattern=-1
      IsoVPattern=-1
      IsoWPattern=-1
      ShowEdges=y
      ShowNakedEdges=n
      ShowTangentEdges=n
      ShowTangentSeams=n
      ShowNonmanifoldEdges=n
      ShowEdgeEndpoints=n
      EdgeThickness=2
      EdgeColorUsage=0
      NakedEdgeOverride=0
      NakedEdgeThickness=1
      NakedEdgeColorUsage=0
      EdgeColorReduction=0
      NakedEdgeColorReduction=0
      EdgeColor=0,0,0
      NakedEdgeColor=0,0,0
      NonmanifoldEdgeColor=0,0,0
      EdgePattern=-1
      NakedEdgePattern=-1
      NonmanifoldEdgePattern=-1
      [DisplayMode\[[GUID]]\Objects\Meshes]
      HighlightMeshes=n
      SingleMeshWireColor=n
      MeshWireColor=0,0,0
      MeshWireThickness=1
      MeshWirePattern=-1
      ShowMeshWires=n
      ShowMeshVertices=n
      MeshVertexSize=0
      ShowMeshEdges=n
      ShowMeshNakedEdges=n
      ShowMeshNonmanifoldEdges=n
      MeshEdgeThickness=2
      MeshNakedEdgeThickness=2
      MeshNonmanifoldEdgeThickness=0
      MeshEdgeColorReduction=0
      MeshNakedEdgeColorReduction=0
      MeshNonmanifoldEdgeColorReduction=0
      MeshEdgeColor=0,0,0
      MeshNakedEdgeColor=0,0,0
      MeshNonmanifoldEdgeColor=0,0,0
      [DisplayMode\[[GUID]]\Objects\SubD]
      SmoothVisible=n
      SmoothUsage=0
      SmoothColor=255,255,255
      SmoothColorReduction=0
      SmoothThickness=1
      CreaseVisible=n
      CreaseUsage=0
      CreaseColor=255,255,255
      CreaseColorReduction=0
      CreaseThickness=2
      NonmanifoldVisible=n
      NonmanifoldUsage=0
      NonmanifoldColor=255,255,255
      NonmanifoldColorReduction=0
      NonmanifoldThickness=1
      BoundaryVisible=n
      BoundaryUsage=0
      BoundaryColor=255,255,255
      BoundaryColorReduction=0
      BoundaryThickness=2
      ShowReflectedPlane=n
      ShowSymmetryAxis=y
      PlaneColorUsage=2
      SymmetryAxisThickness=0.0625
      ReflectedColor=64,64,64
      ColorPercentage=30
      AxisColor=255,0,0
      [DisplayMode\[[GUID]]\Objects\Curves]
      ShowCurvatureHair=n
      ShowCurves=n
      SingleCurveColor=n
      CurveColor=0,0,0
      CurveThickness=1
      CurveTrans=0
      CurvePattern=-1
      LineEndCapStyle=0
      LineJoinStyle=0
      [DisplayMode\[[GUID]]\Objects\Points]
      PointSize=3
      PointStyle=102
      ShowPoints=n
      ShowPointClouds=n
      PCSize=2
      PCStyle=50
      PCGripSize=2
      PCGripStyle=102
      [DisplayMode\[[GUID]]\Objects\Annotations]
      ShowText=n
      ShowAnnotations=n
      DotTextColor=-1
      DotBorderColor=-1
      [DisplayMode\[[GUID]]\Objects\Technical]
      TechnicalMask=47
      TechnicalUsageMask=0
      THThickness=1
      TEThickness=1
      TSiThickness=1
      TCThickness=1
      TSThickness=1
      TIThickness=1
      THColor=0,0,0
      TEColor=0,0,0
      TSiColor=0,0,0
      TCColor=0,0,0
      TSColor=0,0,0
      TIColor=0,0,0").Replace("[[GUID]]", guidString);
        }
    }
}
