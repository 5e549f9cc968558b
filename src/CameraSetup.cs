/*
 * Makes the given camera render depth and depth-normals textures.
 */
using UnityEngine;
public sealed class CameraSetup
{
	public static void Setup(Camera camera)
	{
		camera.depthTextureMode = DepthTextureMode.Depth | DepthTextureMode.DepthNormals;
	}
}
