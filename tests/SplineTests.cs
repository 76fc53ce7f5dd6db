/*
 * Tests a spline type that holds a vertex buffer, a tangent buffer, per-segment index pairs into
 * both, and a type code for each segment. BasicSplineTests builds small square splines by hand and
 * checks what their buffers, index arrays, combining and splitting give back. TestSplines feeds
 * seeded random splines, and random unions of them, to ValidateSpline. ValidateSpline checks
 * lengths, sampling, offsets, transforms, interpolation and frame routines, then repeats once on
 * the first sub-spline. ValidateInterpolation holds the steps shared by the point, tangent and
 * matrix routines, and the Utility region supplies the tolerance and the random spline builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using NUnit.Framework;
using Autodesk.Sequences;
using Autodesk.Geometry3D.Util;

namespace Autodesk.Geometry3D.Tests
{
	[TestFixture]
	public class SplineTests
	{
		/// <summary>
		/// Runs several fixed scenarios one after another and reuses the same local variables. Each
		/// scenario reassigns knots, controls and indices before it builds its spline, so a section
		/// can be changed without affecting the ones after it.
		/// </summary>
		[Test]
		public void BasicSplineTests()
		{
			// The four knots are the corners of the unit square in the z = 0 plane, in
			// counter-clockwise order, and the controls are the midpoints of its edges.
			var knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				);
			var controls = ImmutableArray.Create<Vector3>( 
				new Vector3( 0.5f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.5f, 0.0f ),
				new Vector3( 0.5f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 0.5f, 0.0f )
				);
			// The tangent argument gets the same array as the controls, so in this scenario both
			// inputs carry identical vectors.
			IArray<Vector3> tangents = controls;
			// The final true asks for a closed spline, so four knots give four segments because
			// the last one wraps back to the first knot.
			var spline = new Spline( knots, controls, tangents, true);

			Assert.AreEqual( 4, spline.SegmentCount );
			IArray<int> segment_vertex_indices = spline.SegmentVertexIndices;
			// Each segment takes two consecutive entries in SegmentVertexIndices, so entries 6 and
			// 7 belong to segment 3. Going from knot 3 back to knot 0 is what shows that the
			// closing segment exists.
			Assert.AreEqual( 3, segment_vertex_indices[6] );
			Assert.AreEqual( 0, segment_vertex_indices[7] );
			IArray<int> segment_types = spline.SegmentTypes;
			Assert.AreEqual( spline.SegmentCount, segment_types.Count );
			// Splines built from knots, controls and tangents with a closed or open flag report
			// every segment as BEZIER; the following loop shows that their material IDs default to
			// 0.
			foreach( int x in segment_types.ToList() )
				Assert.AreEqual( (int)(CurveType.BEZIER), x );
			IArray<int> materialIDs = spline.MaterialIDs;
			Assert.AreEqual( spline.SegmentCount, materialIDs.Count );
			foreach( int x in materialIDs.ToList() )
				Assert.AreEqual( 0, x );

			knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				);
			controls = ImmutableArray.Create<Vector3>(
				new Vector3( 0.5f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.5f, 0.0f ),
				new Vector3( 0.5f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 0.5f, 0.0f )
				);
			tangents = controls;
			// The same data with false gives an open spline, so four knots give only three
			// segments and no wrap-around.
			spline = new Spline( knots, controls, tangents, false );
			Assert.AreEqual( 3, spline.SegmentCount );
			segment_vertex_indices = spline.SegmentVertexIndices;
			// Entries 4 and 5 are the last segment, from knot 2 to knot 3, which confirms that no
			// segment goes back to knot 0.
			Assert.AreEqual( 2, segment_vertex_indices[4] );
			Assert.AreEqual( 3, segment_vertex_indices[5] );
			segment_types = spline.SegmentTypes;
			Assert.AreEqual( spline.SegmentCount, segment_types.Count );
			foreach( int x in segment_types.ToList() )
				Assert.AreEqual( (int)(CurveType.BEZIER), x );
			materialIDs = spline.MaterialIDs;
			Assert.AreEqual( spline.SegmentCount, materialIDs.Count );
			foreach( int x in materialIDs.ToList() )
				Assert.AreEqual( 0, x );

			knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				);
			controls = ImmutableArray.Create<Vector3>(
				new Vector3( 0.5f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.5f, 0.0f ),
				new Vector3( 0.5f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 0.5f, 0.0f )
				);
			tangents = controls;
			//ab|cd|e
			var knot_indices = ImmutableArray.Create<int>( 3, 2, 2, 1, 1, 0, 0, 3 );
			// Each pair uses one tangent at both ends of its segment: the segment from knot 3 to 2
			// uses tangent 3 twice, the next one uses tangent 2, and so on.
			var tangent_indices = ImmutableArray.Create<int>( 3, 3, 2, 2, 1, 1, 0, 0 );
			var types = ImmutableArray.Create<int>( 1, 1, 1, 1 );
			// The index-based constructor is checked below to return every buffer and index array
			// exactly as passed in, entry by entry.
			spline = new Spline( knots, knot_indices, controls, tangent_indices, types );
			Assert.AreEqual( 4, spline.SegmentCount );
			IArray<Vector3> vertices_buffer = spline.VerticesBuffer;
			Assert.AreEqual( knots.Count, vertices_buffer.Count );
			for( int i = 0; i < knots.Count; i++ )
				Assert.AreEqual( knots[i], vertices_buffer[i] );
			segment_vertex_indices = spline.SegmentVertexIndices;
			Assert.AreEqual( knot_indices.Count, segment_vertex_indices.Count );
			for( int i = 0; i < knot_indices.Count; i++ )
				Assert.AreEqual( knot_indices[i], segment_vertex_indices[i] );
			IArray<Vector3> tangent_buffer = spline.TangentsBuffer;
			Assert.AreEqual( tangents.Count, tangent_buffer.Count );
			for( int i = 0; i < tangents.Count; i++ )
				Assert.AreEqual( tangents[i], tangent_buffer[i]);
			IArray<int> segment_tangent_indices = spline.SegmentTangentIndices;
			Assert.AreEqual( tangent_indices.Count, segment_tangent_indices.Count );
			for( int i = 0; i < tangent_indices.Count; i++ )
				Assert.AreEqual( tangent_indices[i], segment_tangent_indices[i] );
			segment_types = spline.SegmentTypes;
			Assert.AreEqual( types.Count, segment_types.Count );
			for( int i = 0; i < types.Count; i++ )
				Assert.AreEqual( types[i], segment_types[i] );
			materialIDs = spline.MaterialIDs;
			Assert.AreEqual( spline.SegmentCount, materialIDs.Count );
			foreach( int x in materialIDs.ToList() )
				Assert.AreEqual( 0, x );

			knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				);
			controls = ImmutableArray.Create<Vector3>(
				new Vector3( 0.5f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.5f, 0.0f ),
				new Vector3( 0.5f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 0.5f, 0.0f )
				);
			tangents = controls;
			//ab|cd|e
			knot_indices = ImmutableArray.Create<int>( 3, 2, 2, 1, 1, 0, 0, 3 );
			tangent_indices = ImmutableArray.Create<int>( 3, 3, 2, 2, 1, 1, 0, 0 );
			types = ImmutableArray.Create<int>( 1, 1, 1, 1 );
			spline = new Spline( knots, knot_indices, controls, tangent_indices, types );
			// Rebuilding a spline from another spline's own buffers must round-trip unchanged, so
			// these assertions repeat the ones above against the rebuilt copy.
			spline = new Spline( spline.VerticesBuffer, spline.SegmentVertexIndices, spline.TangentsBuffer, spline.SegmentTangentIndices, spline.SegmentTypes );
			Assert.AreEqual( 4, spline.SegmentCount );
			vertices_buffer = spline.VerticesBuffer;
			Assert.AreEqual( knots.Count, vertices_buffer.Count );
			for( int i = 0; i < knots.Count; i++ )
					Assert.AreEqual( knots[i], vertices_buffer[i] );
			segment_vertex_indices = spline.SegmentVertexIndices;
			Assert.AreEqual( knot_indices.Count, segment_vertex_indices.Count );
			for( int i = 0; i < knot_indices.Count; i++ )
				Assert.AreEqual( knot_indices[i], segment_vertex_indices[i] );
			tangent_buffer = spline.TangentsBuffer;
			Assert.AreEqual( tangents.Count, tangent_buffer.Count );
			for( int i = 0; i < tangents.Count; i++ )
				Assert.AreEqual( tangents[i], tangent_buffer[i] );
			segment_tangent_indices = spline.SegmentTangentIndices;
			Assert.AreEqual( tangent_indices.Count, segment_tangent_indices.Count );
			for( int i = 0; i < tangent_indices.Count; i++ )
				Assert.AreEqual( tangent_indices[i], segment_tangent_indices[i] );
			segment_types = spline.SegmentTypes;
			Assert.AreEqual( types.Count, segment_types.Count );
			for( int i = 0; i < types.Count; i++ )
				Assert.AreEqual( types[i], segment_types[i] );
			materialIDs = spline.MaterialIDs;
			Assert.AreEqual( spline.SegmentCount, materialIDs.Count );
			foreach( int x in materialIDs.ToList() )
				Assert.AreEqual( 0, x );

			// Two closed squares built from knots alone, identical except that the second lies at
			// z = 10, so their vertices can be told apart after combining.
			var s1 = new Spline( ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				), true );
			var s2 = new Spline( ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 10.0f ),
				new Vector3( 1.0f, 0.0f, 10.0f ),
				new Vector3( 1.0f, 1.0f, 10.0f ),
				new Vector3( 0.0f, 1.0f, 10.0f )
				), true );
			// Combining two four-segment closed splines gives eight segments and eight vertices,
			// with s1's vertices first. The loop below uses SegmentCount as its bound only because
			// it equals the vertex count here.
			var s3 = Spline.CombineSplines( ImmutableArray.Create<Spline>( s1, s2 ) );
			Assert.AreEqual( 8, s3.SegmentCount );
			IArray<Vector3> s3_vertices_buffer = s3.VerticesBuffer;
			Assert.AreEqual( 8, s3_vertices_buffer.Count );
			for( int i = 0; i < s3.SegmentCount; i++ )
			{
				if( i < s3.SegmentCount / 2 )
					Assert.AreEqual( 0, s3_vertices_buffer[i].Z );
				else
					Assert.AreEqual( 10, s3_vertices_buffer[i].Z );
			}
			Assert.AreEqual( 8, s3.SegmentTypes.Count );

			knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				);
			controls = ImmutableArray.Create<Vector3>(
				new Vector3( 0.5f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.5f, 0.0f ),
				new Vector3( 0.5f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 0.5f, 0.0f )
				);
			// Both halves of the index array trace the same square, but the second half reads the
			// tangents in ascending rather than descending order. Splitting by segments must
			// therefore yield two separate elements even though they share every vertex.
			knot_indices = ImmutableArray.Create<int>( 
				3, 2, 2, 1, 1, 0, 0, 3,
				3, 2, 2, 1, 1, 0, 0, 3
				);
			tangent_indices = ImmutableArray.Create<int>( 
				3, 3, 2, 2, 1, 1, 0, 0,
				0, 0, 1, 1, 2, 2, 3, 3
				);
			types = ImmutableArray.Create<int>( 1, 1, 1, 1, 1, 1, 1, 1 );
			var s4 = new Spline( knots, knot_indices, controls, tangent_indices, types );

			var s4_splines = s4.SplitIntoElements( ShapeOperations.SubObjectSegments( s4 ) );
			Assert.AreEqual( 2, s4_splines.Count );

			var s5_knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 0.0f, 0.0f ),
				new Vector3( 1.0f, 1.0f, 0.0f ),
				new Vector3( 0.0f, 1.0f, 0.0f )
				);
			// Built from knots only, like s1 and s2, so these splines serve as the expected
			// results after a combine-and-split round trip.
			var s5 = new Spline( s5_knots, true );

			var s6_knots = ImmutableArray.Create<Vector3>(
				new Vector3( 0.0f, 0.0f, 10.0f ),
				new Vector3( 1.0f, 0.0f, 10.0f ),
				new Vector3( 1.0f, 1.0f, 10.0f ),
				new Vector3( 0.0f, 1.0f, 10.0f )
				);
			var s6 = new Spline( s6_knots, true );
			var s7 = Spline.CombineSplines( ImmutableArray.Create<Spline>( s5, s6 ) );
			// Splitting the combined spline by its segments must return the two inputs in their
			// original order; CompareSplines checks them by the values the indices reach.
			var s7_splines = s7.SplitIntoElements( ShapeOperations.SubObjectSegments( s7 ) );
			Assert.AreEqual( 2, s7_splines.Count );
			CompareSplines( s7_splines[0], s5 );
			CompareSplines( s7_splines[1], s6 );

			// Swaps knot 2 between the squares when filling the buffer, which then reads s5[0],
			// s5[1], s6[2], s5[3], s6[0], s6[1], s5[2], s6[3].
			var new_knots = ImmutableArray.Create<Vector3>( s5_knots[0], s5_knots[1], s6_knots[2], s5_knots[3] ).Concat( ImmutableArray.Create<Vector3>( s6_knots[0], s6_knots[1], s5_knots[2], s6_knots[3] ) );
			// The remapped indices still trace each square: the first half 0,1 | 1,6 | 6,3 | 3,0
			// reaches s5's corners 0, 1, 2, 3 because entry 6 holds s5[2], and the second half
			// does the same for s6 through entry 2.
			var new_knot_indices = ImmutableArray.Create<int>( 0, 1, 1, 6, 6, 3, 3, 0, 4, 5, 5, 2, 2, 7, 7, 4 );
			var new_types = s7.SegmentTypes;
			var s8 = new Spline( new_knots, new_knot_indices, s7.TangentsBuffer, s7.SegmentTangentIndices, new_types );
			// s7's segment selection is reused because s8 has the same segment layout. Splitting
			// must follow the indices rather than buffer positions to get s5 and s6 back.
			var s8_splines = s8.SplitIntoElements( ShapeOperations.SubObjectSegments( s7 ) );
			CompareSplines( s8_splines[0], s5 );
			CompareSplines( s8_splines[1], s6 );
		}

		/// <summary>
		/// Compares two splines segment by segment through their index arrays, so splines whose
		/// buffers are ordered differently still match when each segment reaches equal vertices,
		/// tangents, types and material IDs. Vectors are compared exactly, not within
		/// FLOAT_TOLERANCE.
		/// </summary>
		private void CompareSplines( Spline s1, Spline s2 )
		{
			Assert.AreEqual( s1.SegmentCount, s2.SegmentCount );
			var indices1 = s1.SegmentVertexIndices;
			var indices2 = s2.SegmentVertexIndices;
			Assert.AreEqual( indices1.Count, indices2.Count );
			var vertices1 = s1.VerticesBuffer;
			var vertices2 = s2.VerticesBuffer;
			for( int i = 0; i < indices1.Count; i++ )
				Assert.AreEqual( vertices1[indices1[i]], vertices2[indices2[i]] );
			indices1 = s1.SegmentTangentIndices;
			indices2 = s2.SegmentTangentIndices;
			var tangent1 = s1.TangentsBuffer;
			var tangent2 = s2.TangentsBuffer;
			Assert.AreEqual( indices1.Count, indices2.Count );
			for( int i = 0; i < indices1.Count; i++ )
				Assert.AreEqual( tangent1[indices1[i]], tangent2[indices2[i]] );
			var types1 = s1.SegmentTypes;
			var types2 = s2.SegmentTypes;
			Assert.AreEqual( types1.Count, types2.Count );
			for( int i = 0; i < types1.Count; i++ )
				Assert.AreEqual( types1[i], types2[i] );
			var materialIDs1 = s1.MaterialIDs;
			var materialIDs2 = s2.MaterialIDs;
			Assert.AreEqual( s1.SegmentCount, materialIDs1.Count );
			Assert.AreEqual( materialIDs1.Count, materialIDs2.Count );
			for( int i = 0; i < materialIDs1.Count; i++ )
				Assert.AreEqual( materialIDs1[i], materialIDs2[i] );
		}

		/// <summary>
		/// A spline built with the parameterless constructor must report IsEmpty, and an open
		/// two-point spline with a single segment must not.
		/// </summary>
		[Test]
		public void TestSpline_Is_Empty()
		{
			Assert.That( new Spline().IsEmpty, "Empty spline is not recognized as empty." );
			Assert.That( !new Spline( new List<Vector3>() { new Vector3( 0.0f, 0.0f, 0.0f ), new Vector3( 0.0f, 0.0f, 1.0f ) }.ToIArray(), false ).IsEmpty, "Non-empty spline is recognized as empty." );
		}

		/// <summary>
		/// First checks the empty spline, then ten seeded random splines, then ten random unions of
		/// them, all through ValidateSpline with recursion on.
		/// </summary>
		[Test]
		public void TestSplines()
		{
			// 0. Validate interpolation of an empty spline.
			Assert.That( ValidateSpline( new Spline(), recurse: true ), "Empty spline validation failed." );

			// 1. Validate interpolation of regular splines.

			int numSplines = 10;
			// Each random spline gets between 1 and 99 segments, from Math.Max(1, r.Next(100)),
			// and vertex coordinates within [-5000, 5000] on every axis.
			int maxSegments = 100;
			float minCoord = -5000;
			float maxCoord = 5000;

			var randomSplines = ArrayOfRandomSplines( numSplines, maxSegments, minCoord, maxCoord );
			// The lambda returns true whatever happens, so failures show up through the Assert
			// calls inside ValidateSpline.
			Assert.That( randomSplines.All( s => { ValidateSpline( s, recurse: true ); return true; } ), "Regular spline validation failed." );


			// 2. Validate combined splines.

			int numCombined = 10;
			// A fixed seed makes the random subsets repeatable from run to run. Each of the ten
			// calls keeps every spline independently when random.Next() is even, so a subset may
			// be any size, including none.
			var random = new System.Random( Seed: 12345 );
			Assert.That( Enumerable.Range( 0, numCombined ).All( i => { ValidateSpline( Spline.CombineSplines( randomSplines.Where( s => random.Next() % 2 == 0 ) ), recurse: true ); return true; } ), "Multipline (spline containing multiple sub-splines) validation failed." );
		}


		/// <summary>
		/// Validate the Spline_Tools functions with a given input spline (either empty, or having multiple sub-spline elements).
		/// </summary>
		/// <param name="spline">The input spline to test, it can be empty spline or a non-empty multispline.</param>
		/// <param name="recurse">If true, the first sub-spline element of the input is validated as well.</param>
		static bool ValidateSpline( Spline spline, bool recurse = true )
		{
			// 1. Spline_Knots_and_Controls: validate that the control arrays are of the correct sizes.

			bool is_empty = spline.IsEmpty;
			// KnotsAndControls gives one point list per segment. The check below expects two
			// points for a LINE segment and four for any other type, so a three-segment
			// line-curve-line spline gives lists of 2, 4 and 2 points.
			var knots_and_controls = spline.KnotsAndControls();

			var segment_types = spline.SegmentTypes;
			Assert.That( is_empty ? segment_types.Count == 0 && knots_and_controls.Count == 0 : segment_types.Select( ( int segmentType, int i ) => (segmentType == (int) CurveType.LINE ? 2 : 4) == knots_and_controls[i].Count ).All(), "Spline_Knots_and_Controls - subarray counts do not match the segment types." );

			// 2. Sample_Spline_Segments: ensure that an empty spline yields no samples, and that the first and last points are the knots of the spline.

			var samples = spline.SampleSegments();
			int numSegments = spline.SegmentCount;
			if( is_empty )
				Assert.AreEqual( 0, samples.Count, "Sample_Spline_Segments did not produce the correct number of samples." );

			if( !is_empty )
			{
				// The first point of the first segment's list and the last point of the last
				// segment's list are taken as the spline's start and end, and the first and last
				// samples must lie within FLOAT_TOLERANCE of them.
				var knotA_first = knots_and_controls.First().First();
				var sample_first = samples.First();
				Assert.LessOrEqual( Vector3.Distance( knotA_first, sample_first ), FLOAT_TOLERANCE, "Sample_Spline_Segments - first sample is not equivalent to the spline's first knot." );
				var knotZ_last = knots_and_controls.Last().Last();
				var sample_last = samples.Last();
				Assert.LessOrEqual( Vector3.Distance( knotZ_last, sample_last ), FLOAT_TOLERANCE, "Sample_Spline_Segments - last sample is not equivalent to the spline's last knot." );
			}

			// 3. Spline_Length - validate that length of the spline is the sum of all segment lengths.

			var length = spline.Length;
			if( is_empty )
				Assert.AreEqual( 0.0f, length, "Spline_Length did not return 0 for an empty spline." );
			else
			{
				// For a multi-element spline, the total Length must equal the sum of its elements'
				// lengths to within FLOAT_TOLERANCE, in absolute units.
				var segmentsLengthSum = spline.SplineElements().Select( s => s.Length ).Sum();
				Assert.LessOrEqual( Math.Abs( length - segmentsLengthSum ), FLOAT_TOLERANCE, "Spline_Length did not match the summed length of all the subsplines." );
			}

			// 4. Offset_Spline - verify a basic offset case.

			var offset = Vector3.UnitZ * 50.0f; // Will offset in Z direction.

			var offset_spline = spline.Offset_Spline( offset );
			if( is_empty )
				Assert.That( offset_spline.IsEmpty, "Offset_Spline did not return an empty spline." );
			else
			{
				// Validate that the knots offset by the given vector.
				var offset_knots = spline.VerticesBuffer.Select( v => v + offset );
				var testing_offset_knots = offset_spline.VerticesBuffer;
				Assert.That( offset_knots.Zip( testing_offset_knots, ( k1, k2 ) => Vector3.Distance( k1, k2 ) <= FLOAT_TOLERANCE ).All(), "Offset_Spline did not produce expected knots." );
			}

			// 5. Transform_Spline - Verify a basic transformation application - offset, and rotation around the X axis.

			var rotation_transform = Matrix.CreateRotationX( (float) (Math.PI * 1.5) );
			// With XNA's row-vector convention, Vector3.Transform applies this product as rotation
			// first and translation second, so the expected knots are rotated 270 degrees about X
			// and then raised 50 in Z.
			var transform = rotation_transform * Matrix.CreateTranslation( offset );

			var transformed_spline = spline.Transform_Spline( transform );
			if( is_empty )
				Assert.That( transformed_spline.IsEmpty, "Transform_Spline did not return an empty spline." );
			else
			{
				var transformed_knots = spline.VerticesBuffer.Select( v => Vector3.Transform( v, transform ) );
				var testing_transformed_knots = transformed_spline.VerticesBuffer;
				Assert.That( transformed_knots.Zip( testing_transformed_knots, ( k1, k2 ) => { Assert.LessOrEqual( Vector3.Distance( k1, k2 ), FLOAT_TOLERANCE, "Transform_Spline knot does not match expected knot." ); return true; } ).All(), "Transform_Spline did not produce expected knots." );
				// Tangents are directions, so they are expected to pick up only the rotation and
				// not the translation.
				var transformed_tangents = spline.TangentsBuffer.Select( v => Vector3.Transform( v, rotation_transform ) );
				var testing_transformed_tangents = transformed_spline.TangentsBuffer;
				Assert.That( transformed_tangents.Zip( testing_transformed_tangents, ( t1, t2 ) => { Assert.LessOrEqual( Vector3.Distance( t1, t2 ), FLOAT_TOLERANCE, "Transform_Spline tangent does not match expected tangent." ); return true; } ).All(), "Transform_Spline did not produce expected tangents." );
			}

			// 6. Spline_Interpolation_Function: validate the end points, and that the values produced are evenly spaced.

			var interp_fn = spline.InterpolationFunc;
			// On an empty spline the interpolation function must still be callable and return the
			// zero vector.
			if( is_empty )
				Assert.AreEqual( new Vector3( 0.0f, 0.0f, 0.0f ), interp_fn( 0.5f ), "Spline_Interpolation_Function failure on an empty spline - did not return [0,0,0]." );
			else
			{
				// Endpoints and spacing are measured against the first element only, so for a
				// multi-element spline parameters 0 and 1 must land on that element's first and
				// last knots.
				var first_element = spline.SplineElements()[0];
				var first_knots_and_controls = first_element.KnotsAndControls();
				var expected_knotA = first_knots_and_controls.First().First();
				var expected_knotZ = first_knots_and_controls.Last().Last();
				float segmentInterp_Length = first_element.Length;
				Assert.LessOrEqual( Vector3.Distance( interp_fn( 0.0f ), expected_knotA ), FLOAT_TOLERANCE, "Spline_Interpolation_Function failure - point at 0.0 did not correspond to the first knot." );
				Assert.LessOrEqual( Vector3.Distance( interp_fn( 1.0f ), expected_knotZ ), FLOAT_TOLERANCE, "Spline_Interpolation_Function failure - point at 1.0 did not correspond to the last knot." );
				// The sample count follows the whole spline's segment count, so ten segments give
				// 1000 samples across [0, 1]. Spacing is compared against the first element's
				// length divided by that count.
				int numInterpSamples = numSegments * 100;
				var interpSamples = Enumerable.Range( 0, numInterpSamples ).ToIArray().ParallelSelect( i => interp_fn( (float) i / (numInterpSamples - 1) ) );
				float EXPECTED_STEP_LENGTH = segmentInterp_Length / numInterpSamples;
				double DISTANCE_ERROR_TOLERANCE = 0.001 * segmentInterp_Length; // Allow a 0.1% error in distribution.
				// Checks each consecutive pair of samples. Their distance may differ from the
				// expected step by at most 0.1 percent of the first element's length, which
				// requires evenly spaced, arc-length-like output.
				Assert.That( interpSamples.Sliding_Window( 2 ).Select( pp => Vector3.Distance( pp[0], pp[1] ) ).All( d => { Assert.LessOrEqual( Math.Abs( d - EXPECTED_STEP_LENGTH ), DISTANCE_ERROR_TOLERANCE, "Spline_Interpolation_Function failure - interpolated distance between points is not within acceptable error tolerance." ); return true; } ), "Spline_Interpolation_Function failure - distances are not consistent." );
			}

			int numSamples = 500;
			// 500 evenly spaced parameters from 0 to 1 inclusive, since the last value is 499/499.
			var samplingPositions = Enumerable.Range( 0, numSamples ).Select( amt => (float) amt / (numSamples - 1) ).ToIArray(); // Includes 0 and 1.
			if( is_empty )
				Assert.AreEqual( spline.Points_on_Spline( samplingPositions ).Count, 0, "Points_on_Spline failure for empty spline." );
			else
			{
				// Expected start and end come from the first element, as in the
				// interpolation-function check above.
				var firstKnotsAndControls = spline.SplineElements()[0].KnotsAndControls();
				var oriKnot = firstKnotsAndControls.First().First();
				var endKnot = firstKnotsAndControls.Last().Last();

				// 7. Points_on_Spline: Verify that sampling first and last points with Points_on_Spline produces same points as interpolation function.

				var pointsViaPoints = spline.Points_on_Spline( samplingPositions );
				var pOri = pointsViaPoints[0];
				var pEnd = pointsViaPoints[pointsViaPoints.Count - 1];
				Assert.LessOrEqual( Vector3.Distance( pOri, oriKnot ), FLOAT_TOLERANCE, "Points_on_Spline failure - point at amt=0.0 is not equivalent to the spline's first knot." );
				Assert.LessOrEqual( Vector3.Distance( pEnd, endKnot ), FLOAT_TOLERANCE, "Points_on_Spline failure - point at amt=1.0 is not equivalent to the spline's last knot." );

				// Wraps Points_on_Spline so ValidateInterpolation can call it with both values of
				// the loop flag.
				Func<IArray<float>, bool, IArray<Vector3>> pointsFn = ( IArray<float> sampleArray, bool loop ) => spline.Points_on_Spline( sampleArray, loop );
				Func<Vector3, Vector3, bool> pointCompFn = ( a, b ) => Vector3.Distance( a, b ) <= FLOAT_TOLERANCE;
				ValidateInterpolation<Vector3>( "Points_on_Spline", pointsFn, pointCompFn );


				// 8. Points_and_Tangents_on_Spline

				Func<Tuple<Vector3, Vector3>, Tuple<Vector3, Vector3>, bool> tupleXYZCompFn = ( a, b ) =>
				{
					var (P1, T1) = a;
					var (P2, T2) = b;
					return !VectorContainsNaN( P1 ) && !VectorContainsNaN( P2 ) && !VectorContainsNaN( T1 ) && !VectorContainsNaN( T2 ) && Vector3.Distance( P1, P2 ) <= FLOAT_TOLERANCE && Vector3.Distance( T1, T2 ) <= FLOAT_TOLERANCE;
				};
				// Matrices are compared element by element through Math3D.Array_from_Matrix, and a
				// NaN in the same slot of both counts as equal.
				Func<Matrix, Matrix, bool> matXYZCompFn = ( a, b ) =>
				{
					var af = Math3D.Array_from_Matrix( a );
					var bf = Math3D.Array_from_Matrix( b );
					return af.Zip( bf, ( x, y ) => (Single.IsNaN( x ) && Single.IsNaN( y )) || Math.Abs( x - y ) <= FLOAT_TOLERANCE ).All();
				};

				var routine = "Points_and_Tangents_on_Spline";
				// Each routine is checked under several settings of its trailing numeric
				// arguments, here (0.0001, 0, 1), (0.0001, 1, 0) and (0.0001, 5, 5), and then with
				// all of them zero.
				Func<IArray<float>, bool, IArray<Tuple<Vector3, Vector3>>> ptFn = ( IArray<float> sampleArray, bool loop ) => spline.Points_and_Tangents_on_Spline( sampleArray, loop, 0.0001f, 0, 1 );
				ValidateInterpolation<Tuple<Vector3, Vector3>>( routine, ptFn, tupleXYZCompFn );
				ptFn = ( IArray<float> sampleArray, bool loop ) => spline.Points_and_Tangents_on_Spline( sampleArray, loop, 0.0001f, 1, 0 );
				ValidateInterpolation<Tuple<Vector3, Vector3>>( routine, ptFn, tupleXYZCompFn );
				ptFn = ( IArray<float> sampleArray, bool loop ) => spline.Points_and_Tangents_on_Spline( sampleArray, loop, 0.0001f, 5, 5 );
				ValidateInterpolation<Tuple<Vector3, Vector3>>( routine, ptFn, tupleXYZCompFn );
				// Test handling of some edge cases:
				ptFn = ( IArray<float> sampleArray, bool loop ) => spline.Points_and_Tangents_on_Spline( sampleArray, loop, 0.0f, 0, 0 );
				ValidateInterpolation<Tuple<Vector3, Vector3>>( routine, ptFn, tupleXYZCompFn );

				// 9. Transforms_on_Spline, with default up vector.

				routine = "Transforms_on_Spline";
				// The same four argument settings as above, each given Vector3.UnitZ as the final
				// vector argument.
				Func<IArray<float>, bool, IArray<Matrix>> matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline( sampleArray, loop, 0.0001f, 0, 1, Vector3.UnitZ );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline( sampleArray, loop, 0.0001f, 1, 0, Vector3.UnitZ );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline( sampleArray, loop, 0.0001f, 5, 5, Vector3.UnitZ );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline( sampleArray, loop, 0.0f, 0, 0, Vector3.UnitZ );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );

				// 10. Spline_Frames

				routine = "Transforms_on_Spline_with_Guide";

				// A seeded random vector moves a copy of the spline, and that copy is passed as
				// the guide spline to the guide-based transform routine.
				var up_vector = new Vector3( Util.Random.GetFloat( 1235, 1 ), Util.Random.GetFloat( 1235, 2 ), Util.Random.GetFloat( 1235, 3 ) );
				var guideSpline = spline.Offset_Spline( up_vector );
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline_with_Guide( guideSpline, sampleArray, loop, 0.0001f, 0, 1 );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline_with_Guide( guideSpline, sampleArray, loop, 0.0001f, 1, 0 );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline_with_Guide( guideSpline, sampleArray, loop, 0.0001f, 5, 5 );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
				// Test handling of some edge cases:
				matFn = ( IArray<float> sampleArray, bool loop ) => spline.Transforms_on_Spline_with_Guide( guideSpline, sampleArray, loop, 0.0f, 0, 0 );
				ValidateInterpolation<Matrix>( routine, matFn, matXYZCompFn );
			}

			// 11. Validate splines further recursively, if not empty.

			if( recurse )
			{
				// Splits by every segment index and validates only the first resulting element
				// with recursion off, so validation goes at most one level deep.
				Assert.That( ValidateSpline( spline.SplitIntoElements( Enumerable.Range( 0, numSegments ).ToIArray() ).First(), recurse: false ), "Single segment spline validation failed." );
			}

			return true;
		}

		/// <summary>
		/// A generic ValidateInterpolation algorithm, for #7 - #10.
		/// </summary>
		static void ValidateInterpolation<T>( String funcName, Func<IArray<float>, bool, IArray<T>> interpFunc, Func<T, T, bool> compareFunc )
		{
			// Builds four parameter sets of 500 values, each a shifted or negated copy of [0, 1]:
			// the original, its negation, 1 plus it, and it minus 1. Each set is passed to the
			// routine under test with the loop flag on and then off.
			int numSamples = 500;
			var emptySamples = ImmutableArray.ToIArray<float>( new List<float>() );
			var periodicSampleArrays = new Dictionary<string, IArray<float>>()
			{
				{ "normal", Enumerable.Range( 0, numSamples ).Select( amt => (float) amt / (numSamples - 1) ).ToIArray() },
				{ "negative", Enumerable.Range( 0, numSamples ).Select( amt => (float) amt / (numSamples - 1) ).Select( amt => -amt ).ToIArray() },
				{ "positive > 1", Enumerable.Range( 0, numSamples ).Select( amt => (float) amt / (numSamples - 1) ).Select( amt => 1.0f + amt ).ToIArray() },
				{ "negative < -1", Enumerable.Range( 0, numSamples ).Select( amt => (float) amt / (numSamples - 1) ).Select( amt => amt - 1.0f ).ToIArray() },
			};
			// An empty parameter list must give an empty result; with the loop flag set, this is
			// asserted before any other case.
			var points = interpFunc( emptySamples, true );
			Assert.AreEqual( points.Count, 0, funcName + " failure - expected no samples to be returned when no samples are given." );
			Assert.That( periodicSampleArrays.Select( kv =>
			{
				var (samplesName, testSamples) = (kv.Key, kv.Value);
				//LOOP. (+, and - range, >1, and < -1)
				points = interpFunc( testSamples, true );
				// The expected values come from the same routine, given the parameters after they
				// have passed through Loop_Float with looping on.
				var expectedPoints = interpFunc( testSamples.Select( amt => amt.Loop_Float() ), true );
				points.Zip( expectedPoints, ( a, b ) =>
				{
					Assert.That( compareFunc( a, b ), funcName + " failure - " + samplesName + " looped points do not match." );
					return true;
				} );
				// And again with no loop.
				points = interpFunc( testSamples, false );
				// In the non-looped case the parameters pass through Loop_Float(false), and the
				// routine is called with the loop flag off.
				expectedPoints = interpFunc( testSamples.Select( amt => amt.Loop_Float( false ) ), false );
				points.Zip( expectedPoints, ( a, b ) =>
				{
					Assert.That( compareFunc( a, b ), funcName + " failure - " + samplesName + " non-looped points do not match." );
					return true;
				} );
				return true;
			} ).All( b => b ) );
		}

		#region Utility

		/// <summary>
		/// An absolute tolerance in world units that applies to every distance and matrix element
		/// comparison, whatever the spline's size.
		/// </summary>
		static readonly float FLOAT_TOLERANCE = 0.001f;

		static bool VectorContainsNaN( Vector3 v ) => (Single.IsNaN( v.X ) || Single.IsNaN( v.Y ) || Single.IsNaN( v.Z ));

		/// <summary>
		/// Each spline is seeded by its position in the array, so the same n always gives the same
		/// splines. Math.Max turns a drawn segment count of 0 into 1, so no spline is empty.
		/// </summary>
		static IArray<Spline> ArrayOfRandomSplines( int n, int maxSegments, float minCoord, float maxCoord )
		{
			return Enumerable.Range( 0, n ).Select( seed =>
			{
				var r = new System.Random( seed );
				int numSegments = Math.Max( 1, r.Next( maxSegments ) );
				return RandomSpline( numSegments, seed, minCoord, maxCoord );
			} ).ToIArray();
		}

		/// <summary>
		/// Generates a Random spline with a given number of segments. All vertices are between [minCoord, maxCoord], inclusive.
		/// 
		/// NOTE: Generates a spline with Bezier controls, and LINE/CURVE segment types.
		/// </summary>
		static Spline RandomSpline( int numSegments, int seed, float minCoord, float maxCoord )
		{
			// For 3 segments this gives 4 vertices.
			int numVertices = numSegments + 1;
			// numSegments + 1 random vertices inside the cube bounded by minCoord and maxCoord,
			// with the seed fixing their positions.
			var vertices = RandomOperations.Array_of_Random_Vectors_in_Range( seed, numVertices, new Vector3( minCoord, minCoord, minCoord ), new Vector3( maxCoord, maxCoord, maxCoord ) );
			// Turns the vertex indices into overlapping pairs, so for 3 segments the indices are
			// 0,1, 1,2, 2,3, an open chain in which neighbouring segments share their end vertex.
			var knots = vertices.Select( ( p, i ) => i ).Sliding_Window( 2 ).Flatten<int>();
			// One random unit-length direction for each index entry, drawn with seed + 1 so that
			// it does not repeat the vertex sequence.
			var controls = RandomOperations.Array_of_Random_Vectors_in_Range( seed + 1, knots.Count, new Vector3( -1f, -1f, -1f ), new Vector3( 1f, 1f, 1f ) ).Select( v => Vector3.Normalize( v ) );
			var r = new System.Random( seed );
			// Each segment's type code is 0 or 1, drawn from a fresh generator with the same seed.
			var types = Enumerable.Range( 0, numSegments ).Select( i => r.Next() % 2 ).ToIArray();

			// The vertex index array is also used as the tangent index array, so segment i uses
			// tangents i and i + 1 and shares one tangent with each neighbouring segment.
			return new Spline( vertices, knots, controls, knots, types );
		}

		#endregion
	}
}
