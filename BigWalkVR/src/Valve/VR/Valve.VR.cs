/*
 * Declares OpenVR interop enums and structs whose numeric values and field order mirror the native
 * API. Nothing here has behavior, so correctness rests on each enum constant keeping its native
 * value. It also rests on each struct keeping its field order, because C# structs use sequential
 * layout by default and marshal their fields in declaration order.
 */
namespace Valve.VR
{
	using System;
	using System.Runtime.InteropServices;
	using System.Reflection;
	using System.Linq;

	#region Enums

	/** Types of motion data that can be retrieved from a Chaperone calibration */
	public enum ChaperoneCalibrationState
	{
		OK = 1, ///< Everything is working

		/// <summary>
		/// Codes are grouped by hundreds: 1 is OK, 100 to 103 are warnings and 200 to 204 are
		/// errors, so 202 divided by 100 gives 2, an error.
		/// </summary>
		Warning = 100,
		Warning_BaseStationMayHaveMoved = 101, ///< A base station thinks that it might have moved
		Warning_BaseStationRemoved = 102, ///< There are less base stations than when calibrated
		Warning_SeatedBoundsInvalid = 103, ///< Seated bounds haven't been calibrated for the current tracking center

		Error = 200,
		Error_BaseStationUninitialized = 201, ///< Tracking center hasn't be calibrated for at least one of the base stations
		Error_BaseStationConflict = 202, ///< Tracking center is calibrated, but base stations disagree on the tracking space
		Error_PlayAreaInvalid = 203, ///< Play Area hasn't been calibrated for the current tracking center
		Error_CollisionBoundsInvalid = 204, ///< Collision Bounds haven't been calibrated for the current tracking center
	};

	public enum EHiddenAreaMeshType
	{
		k_eHiddenAreaMesh_Standard = 0,
		// Hidden area that faces the same way geometry does. Standard eye
		// configurations will only require a single mesh. However, some
		// displays (e.g. Pimax) perform a post-distortion to create the 
		// the final image and may perform better using aouter and inner 
		// mesh to more closesly fit the final image shape. Invert if you've
		// got one hidden area to represent the edge from your outer 
		// distortion mesh and one for the outer edge of your inner mesh.
		// The spec also supports a line loop for drawing a wireframe; however
		// this is not recommended for shipping titles. 
		k_eHiddenAreaMesh_Inverse = 1,
		// Hidden area that faces completely away from the viewer. Pair with
		// "inverse" to get the other side of your outer distortion mesh
		k_eHiddenAreaMesh_LineLoop = 2,
		/// <summary>
		/// Max equals the count of the three mesh types before it, so valid types run from 0 to 2.
		/// </summary>
		k_eHiddenAreaMesh_Max = 3,
	}

	#endregion

	#region Structs

	public struct DistortionCoordinates_t
	{
		/// <summary>
		/// Two floats per color channel, in red, green, blue order, and reordering them would
		/// misread the native data.
		/// </summary>
		public float rfRed0;
		public float rfRed1;
		public float rfGreen0;
		public float rfGreen1;
		public float rfBlue0;
		public float rfBlue1;
	}

	/** Used to return direct mode frame timing information from the compositor */
	public struct DriverDirectMode_FrameTiming
	{
		public uint m_nSize; ///< Set to sizeof( DriverDirectMode_FrameTiming )

		public uint m_nNumFramePresents; ///< number of times this frame was presented
		public uint m_nNumMisPresented; ///< number of times this frame was presented on a vsync other than it was originally predicted to
		public uint m_nNumDroppedFrames; ///< number of additional times previous frame was scanned out
		/// <summary>
		/// The reprojection flags arrive as an unsigned bit field and are kept raw.
		/// </summary>
		public uint m_nReprojectionFlags;
	}

	public struct D3D12TextureData_t
	{
		/// <summary>
		/// Native pointers are carried as IntPtr, so this struct only passes handles along.
		/// </summary>
		public IntPtr m_pResource;
		public IntPtr m_pCommandQueue;
		public uint m_nNodeMask;
	}

	#endregion

	#region other

	public enum EChaperoneConfigFile
	{
		Live = 1,
		Temp = 2,
	}

	public enum EChaperoneImportFlags
	{
		/// <summary>
		/// A single bit flag, so any further flags would combine with it by bitwise OR.
		/// </summary>
		EChaperoneImport_BoundsOnly = 0x0001,
	}

	public enum ECollisionBoundsStyle
	{
		COLLISION_BOUNDS_STYLE_BEGINNER = 0,
		COLLISION_BOUNDS_STYLE_INTERMEDIATE = 1,
		COLLISION_BOUNDS_STYLE_SQUARES = 2,
		COLLISION_BOUNDS_STYLE_ADVANCED = 3,
		COLLISION_BOUNDS_STYLE_NONE = 4,
		/// <summary>
		/// COUNT equals the number of styles before it and does not name a style.
		/// </summary>
		COLLISION_BOUNDS_STYLE_COUNT = 5,
	}

	/// <summary>
	/// Explicit sequential layout keeps the two pointers in key-then-value order for marshalling.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AppOverrideKeys_t
	{

		/** Pointer to a UTF-8 NULL-terminated string for the key name to be overridden */
		public IntPtr pchKey;

		/** Pointer to a UTF-8 NULL-terminated string for the setting that pchKey is overridden to */
		public IntPtr pchValue;
	}

	public enum EColorSpace
	{
		/// <summary>
		/// Auto is zero, so a default-initialized EColorSpace is Auto.
		/// </summary>
		Auto = 0,
		Gamma = 1,
		Linear = 2,
	}

	/** Allows the application to control what kinds of gamepad events are sent to the dashboard 
	* when the gamepad is being used for text input */
	public enum EGamepadTextInputMode
	{
		/// <summary>
		/// Normal is zero, so a field that is never set defaults to normal text input.
		/// </summary>
		k_EGamepadTextInputModeNormal = 0,
		k_EGamepadTextInputModePassword = 1,
		k_EGamepadTextInputModeSubmit = 2,
	};

	/** Controls number of allowed lines for the Big Picture keyboard */
	public enum EGamepadTextInputLineMode
	{
		k_EGamepadTextInputLineModeSingleLine = 0,
		k_EGamepadTextInputLineModeMultipleLines = 1
	};

	#endregion
}
