/*
 * Builds a two-bone rig from text with XenoRigBuilder.Build and checks the result. It covers the
 * bones' parent links and local positions, the triangles cut from the corner lines, normalised
 * weights, the fallback for an unknown bone, the root bone and the bind poses.
 */
using UnityEngine;
using Xenomorph;
using Xunit;

namespace Xenomorph.Tests
{
    public class RigBuilderTests
    {
        /// <summary>
        /// The text opens with a # line and mixes \n and \r\n endings, and both must parse.
        /// </summary>
        private const string Rig =
            "# a two-bone rig\n" +
            "j b_Root - 0 1 0\r\n" +
            "j b_Head b_Root 0 1.5 0.2\n" +
            "c 0 1 0 0 0 b_Root 3 b_Head 1\n" +
            "c 0 1.5 0.2 1 0 b_Head 1\n" +
            "c 0.2 1 0 0 1 b_Root 1\n" +
            "c 0 0 0 0 0 nowhere 1\n";

        [Fact]
        public void BuildsBonesRelativeToTheirParentsAndNormalisesWeights()
        {
            var rig = XenoRigBuilder.Build(Rig, null, "Test");

            var head = rig.Bone("b_Head");
            Assert.Equal(rig.Bone("b_Root"), head.parent);
            // Head minus root in world terms, (0, 1.5, 0.2) - (0, 1, 0), gives the local (0, 0.5,
            // 0.2).
            Assert.Equal(new Vector3(0f, 0.5f, 0.2f), head.localPosition);
            Assert.Null(rig.Bone("missing"));

            var mesh = rig.renderer.sharedMesh;
            // Four vertices make one triangle; the leftover gets none.
            Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
            // The first corner's weights of 3 and 1 are normalised to 0.75 and 0.25.
            Assert.Equal(0.75f, mesh.boneWeights[0].weight0, 3);
            Assert.Equal(0.25f, mesh.boneWeights[0].weight1, 3);
            // An influence on an unknown bone binds to bone 0.
            Assert.Equal(0, mesh.boneWeights[3].boneIndex0);
            Assert.Equal(rig.Bone("b_Root"), rig.renderer.rootBone);
            // The head's bind pose maps the origin to (0, -1.5, -0.2), the negative of the head's
            // world position.
            Assert.Equal(new Vector3(0f, -1.5f, -0.2f), mesh.bindposes[1].MultiplyPoint3x4(Vector3.zero));
        }
    }
}
