using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2Cpp;
using Il2CppTMPro;

namespace Wave5Mod;

public sealed partial class Wave5Mod : MelonMod
{
    private void BuildShell()
    {
        var dark = MatDarkMetal();
        const float footY = -1f; // bottom of the floor slabs
        // Each strip is a walkable slab from footY up to y 0, so the floor's top face is at 0. The
        // material is given the strip's own x and z size.
        void FloorStrip(string name, float x0, float z0, float x1, float z1)
            => Box(name, new Vector3(x0, footY, z0), new Vector3(x1, 0f, z1),
                   MatFloor(new Vector2(x1 - x0, z1 - z0)), walk: true);

        // ---- floor: concrete strips around the pit opening ----
        const float baseMaxX = RoomHalfW;
        const float baseMaxZ = RoomDepth;
        // The four strips leave x -3..5, z 1.5..8 uncovered. That 8 by 6.5 opening is the span the
        // pit walls, fences and pool in BuildPit are built around, so change them together.
        FloorStrip("Floor_Front", -RoomHalfW, 0f, RoomHalfW, 1.5f);
        FloorStrip("Floor_Back",  -RoomHalfW, 8f, RoomHalfW, RoomDepth);
        FloorStrip("Floor_Left",  -RoomHalfW, 1.5f, -3f, 8f);
        FloorStrip("Floor_Right",  5f,        1.5f,  RoomHalfW, 8f);

        // ---- walls (main room) ----
        var wallMat = MatWall(new Vector2(baseMaxX * 2f, 9f));
        Panel("Wall_Back",  new Vector3(0f, 4.5f, baseMaxZ), new Vector2(baseMaxX * 2f, 9f),
              Vector3.back,    wallMat);
        // Side walls are centred at z 6 with length baseMaxZ, so they reach from the front wall to
        // the back wall only while 6 is half of the room depth.
        Panel("Wall_Left",  new Vector3(-baseMaxX, 4.5f, 6f), new Vector2(baseMaxZ, 9f),
              Vector3.right,   MatWall(new Vector2(baseMaxZ, 9f)));
        Panel("Wall_Right",  new Vector3(baseMaxX, 4.5f, 6f), new Vector2(baseMaxZ, 9f),
              Vector3.left,    MatWall(new Vector2(baseMaxZ, 9f)));

        // ceiling
        Panel("Ceiling", new Vector3(0f, 9f, 6f), new Vector2(baseMaxX * 2f, RoomDepth), Vector3.down,
              LabMat("ceiling", new Color(0.16f, 0.16f, 0.17f), 0.4f, 0.30f, null, LabTextures.Wall(),
                     new Vector2(baseMaxX / 2.75f, 2f)));

        Panel("Wall_Front", new Vector3(0f, 4.5f, 0f), new Vector2(baseMaxX * 2f, 9f), Vector3.forward,
              MatWall(new Vector2(baseMaxX * 2f, 9f)));

        const float wallThick = 1f;
        const float solidTop = 10f;
        // Thick blocks behind the thin wall panels, wallThick deep and rising from footY to solidTop,
        // one unit above the ceiling at 9.
        Solid("Solid_Front", new Vector3(-baseMaxX - wallThick, footY, -wallThick), new Vector3(baseMaxX + wallThick, solidTop, 0f));
        Solid("Solid_Back", new Vector3(-baseMaxX - wallThick, footY, baseMaxZ),              new Vector3(baseMaxX + wallThick, solidTop, baseMaxZ + wallThick));
        Solid("Solid_Left", new Vector3(-baseMaxX - wallThick, footY, -wallThick),             new Vector3(-baseMaxX,  solidTop, baseMaxZ + wallThick));
        Solid("Solid_Right", new Vector3(baseMaxX,  footY, -wallThick),                        new Vector3(baseMaxX + wallThick, solidTop, baseMaxZ + wallThick));
        Solid("Solid_Ceiling", new Vector3(-baseMaxX, 9f, 0f),                                 new Vector3(baseMaxX, solidTop, baseMaxZ));
        Box("Skirt_Back", new Vector3(-baseMaxX, 0f, 11.88f),                                  new Vector3(baseMaxX, 0.25f, baseMaxZ), dark);
        Box("Column_L",  new Vector3(-baseMaxX, 0f, -0.01f),                                   new Vector3(-10.5f, 9f, 0.45f),  dark, walk: true);
        Box("Column_R",  new Vector3(10.5f,  0f, -0.01f),                                      new Vector3(baseMaxX, 9f, 0.45f),  dark, walk: true);
        Box("Header_Front", new Vector3(-baseMaxX, 8.4f, -0.01f),                              new Vector3(baseMaxX, 9f, 0.45f),     dark);

        // ---- edge markings: yellow-black hazard stripe along the front of floor ----
        Panel("Edge_Stripes", new Vector3(0f, 0.012f, 0.18f), new Vector2(22f, 0.32f), Vector3.up,
              LabMat("edgestripes", Color.white, 0.2f, 0.4f, null, LabTextures.Stripes(),
                     new Vector2(28f, 0.5f)));

        // ---- floor drains / grates ----
        var grate = MatGrate();
        // Floor decals sit at y 0.012, just above the floor top at 0, so they are not coplanar
        // with it and do not flicker.
        Panel("Grate_1", new Vector3(-7.2f, 0.012f,  3.2f), new Vector2(2.6f, 1.6f), Vector3.up, grate);
        Panel("Grate_2", new Vector3(-7.2f, 0.012f,  6.2f), new Vector2(2.6f, 1.6f), Vector3.up, grate);
        Panel("Grate_3", new Vector3(8.4f, 0.012f,  0.8f), new Vector2(3.4f,  1f),    Vector3.up, grate);
        Panel("Grate_4", new Vector3(-1f, 0.012f,  0.75f), new Vector2(3f, 0.9f), Vector3.up, grate);

        // ---- exposed overhead piping ----
        var pipe = MatPipe();
        Cyl("Pipe_BackTop",   new Vector3( 0f,    8.3f, 11.6f), 0.30f, 22f,        Vector3.right,   pipe);
        Cyl("Pipe_LeftTop",  new Vector3(-10.6f, 7.7f, 6f), 0.35f, RoomDepth,      Vector3.forward, pipe);
        Cyl("Pipe_LeftLow",  new Vector3(-10.65f, 2.7f, 3.5f), 0.28f, 7f,     Vector3.forward, pipe);
        Cyl("Pipe_LeftVert",  new Vector3(-10.55f, 4.5f, 0.9f), 0.22f, 9f,  Vector3.up,      pipe);
        Cyl("Pipe_RightVert",  new Vector3(10.4f, 7.4f, 9.6f), 0.42f, 3.4f,         Vector3.up,      pipe);
        Cyl("Pipe_RightElbow", new Vector3(10.7f, 5.75f, 9.6f), 0.42f, 0.9f,        Vector3.right,   pipe);
        Cyl("Pipe_CeilingRun",   new Vector3(-6f, 8.6f,  4f),  0.30f,  9f,        Vector3.forward, pipe);

        // ---- decorative ventilation fans + bright light panels ----
        BuildFan(new Vector3(-5.5f, 8.95f, 6.5f));
        BuildFan(new Vector3(3.2f, 8.95f, 9.8f));
        // Each lamp box spans y 8.92..8.98, just under the ceiling at 9, and covers 2.2 by 0.6
        // around its LightPanels point.
        var lampMat = MatWhiteLamp();
        // Large ceiling panels become wide bright lamps (local-axis-aligned, horizontal).
        foreach (var c in LightPanels)
            Box("LightPanel", new Vector3(c.x - 1.1f, 8.92f, c.z - 0.3f), new Vector3(c.x + 1.1f, 8.98f, c.z + 0.3f),
                lampMat);
    }

    // ---------------------------------------------------- ventilation fans ---

    /// <summary>
    /// Builds one ceiling ventilation fan: a housing frame, a glow disc and a pivot
    /// carrying the hub and six tilted blades. The pivot is added to the fan list.
    /// </summary>
    private void BuildFan(Vector3 c)
    {
        // Housing frame around the fan opening.
        void Bar(float x0, float z0, float x1, float z1)
            => Box("Fan_Housing", c + new Vector3(x0, -0.12f, z0), c + new Vector3(x1, 0.05f, z1), MatDarkMetal());

        // Outer frame 3.6 by 3.6 with 0.2 bars. The side bars stop at ±1.6 so they do not overlap
        // the end bars. The inner opening is 3.2 wide, which holds the 3.1 glow disc.
        Bar(-1.8f, -1.8f, 1.8f, -1.6f);
        Bar(-1.8f, 1.6f, 1.8f, 1.8f);
        Bar(-1.8f, -1.6f, -1.6f, 1.6f);
        Bar(1.6f, -1.6f, 1.8f, 1.6f);

        // Glow disc behind the blades.
        Prim(PrimitiveType.Cylinder, "Fan_Glow", _labT, c + new Vector3(0f, 0.02f, 0f),
            new Vector3(3.1f, 0.01f, 3.1f), MatFanGlow());

        // Hub and blades are children of this pivot, so turning the pivot turns the whole rotor
        // together.
        var pivot = new GameObject("Fan_Pivot");
        pivot.transform.SetParent(_labT, false);
        pivot.transform.localPosition = c + new Vector3(0f, -0.08f, 0f);
        Prim(PrimitiveType.Cylinder, "Fan_Hub", pivot.transform, Vector3.zero,
            new Vector3(0.35f, 0.06f, 0.35f), MatDarkMetal());
        // Six blades, each tilted 14 degrees.
        for (int i = 0; i < 6; i++)
        {
            // Six blades at 60 degree steps fill the full circle.
            float a = i * 60f;
            var rot = Quaternion.Euler(0f, a, 0f);
            // The blade centre is 0.78 out, so the 1.3 blade spans 0.13..1.43 from the axis. Its
            // inner end overlaps the hub (radius 0.175) and its tip stays inside the 1.6 opening.
            // The 14 degree tilt is about the blade's own long x axis.
            Prim(PrimitiveType.Cube, "Fan_Blade", pivot.transform, rot * new Vector3(0.78f, 0f, 0f),
                new Vector3(1.3f, 0.04f, 0.32f), MatDarkMetal(), rot: rot * Quaternion.Euler(14f, 0f, 0f));
        }
        // The pivot transform is stored in _labFans.
        _labFans.Add(pivot.transform);
    }

    private void BuildPit()
    {
        // Walls around the open pit (wet corroded stone).
        var wallMat = LabMat("pitwall", new Color(0.22f, 0.24f, 0.22f), 0.4f, 0.35f, null, LabTextures.Wall(),
                             new Vector2(2f, 0.6f));
        // The pit walls are 0.3 thick, set just outside the -3..5 by 1.5..8 opening, and run from
        // PitBottomY up to the floor top at 0.
        Box("Pit_WallFront", new Vector3(-3f, PitBottomY, 1.2f), new Vector3(5f, 0f, 1.5f), wallMat, walk: true);
        Box("Pit_WallBack",  new Vector3(-3f, PitBottomY, 8),   new Vector3(5f, 0f, 8.3f),  wallMat, walk: true);
        Box("Pit_WallLeft",   new Vector3(-3.3f, PitBottomY, 1.5f), new Vector3(-3f, 0f, 8),    wallMat, walk: true);
        Box("Pit_WallRight",  new Vector3(5f, PitBottomY, 1.5f), new Vector3(5.3f, 0f, 8),                   wallMat, walk: true);
        // The bottom slab fills the whole opening from -3.5 up to PitBottomY.
        Box("Pit_Bottom",   new Vector3(-3f, -3.5f, 1.5f), new Vector3(5f, PitBottomY, 8f), MatDarkMetal(),
            walk: true);

        // Toxic pool surface and a darker glowing layer below it.
        Panel("Pool",       new Vector3(1f, -1f, 4.75f), new Vector2(8f, 6.5f), Vector3.up, MatPool());
        // Same 8 by 6.5 footprint as the pool, 0.35 below its surface.
        Panel("Pool_Depth", new Vector3(1f, -1.35f,  4.75f), new Vector2(8f,   6.5f),  Vector3.up,
              LabMat("pooldeep", new Color(0.1f, 0.5f, 0.05f), 0f, 0.2f, new Color(0.25f, 1.1f, 0.05f), null));

        // Yellow safety railings around the open pit, set slightly outside the rim.
        const float pitInset = 0.12f;
        // Front and back fences span 8.24 in 4 sections of about 2.06. The sides span 6.74 in 3
        // sections of about 2.25.
        FenceLine("PitFence_Front",
            new Vector3(-3f - pitInset, 0f, 1.5f - pitInset), new Vector3( 5f + pitInset, 0f, 1.5f - pitInset), 4);
        FenceLine("PitFence_Back",
            new Vector3(-3f - pitInset, 0f, 8f  + pitInset), new Vector3( 5f + pitInset, 0f, 8f  + pitInset), 4);
        FenceLine("PitFence_Left",
            new Vector3(-3f - pitInset, 0f, 1.5f - pitInset), new Vector3(-3f - pitInset, 0f, 8f  + pitInset), 3);
        FenceLine("PitFence_Right",
            new Vector3( 5f + pitInset, 0f, 1.5f - pitInset), new Vector3( 5f + pitInset, 0f, 8f  + pitInset), 3);
    }

    private void BuildCatwalkAndStairs()
    {
        // ---- upper catwalk deck (the walkable second level) ----
        var catMat = LabMat("catwalk", new Color(0.5f, 0.5f, 0.52f), 0.6f, 0.4f, null, LabTextures.Grate(),
                           new Vector2(10f, 1.5f));
        var dark = MatDarkMetal();
        // The deck runs from z 9 to the back wall, with its top at CatwalkY.
        Box("Catwalk_Deck", new Vector3(-RoomHalfW,  CatwalkY - 0.15f, 9f), new Vector3(RoomHalfW, CatwalkY,  RoomDepth),
            catMat, walk: true);
        // support beam under the deck with vertical posts
        Box("Catwalk_Beam", new Vector3(-RoomHalfW,  CatwalkY - 0.55f, 8.95f), new Vector3(RoomHalfW, CatwalkY - 0.15f,
                            9.25f), dark, walk: true);
        // Posts stand at x -8.5, -2.5 and 4, clear of the stair run at x 6.5..9.
        foreach (float px in new[] { -8.5f, -2.5f, 4f })
            Box("Catwalk_Post", new Vector3(px - 0.15f, 0f, 9f), new Vector3(px + 0.15f, CatwalkY - 0.55f, 9.3f),
                dark, walk: true);

        // ---- second-level guard rails ----
        FenceLine("CatwalkFence_Main", new Vector3(-10.9f,  CatwalkY, 9.12f), new Vector3(6.5f, CatwalkY, 9.12f), 8);
        // The main fence ends at x 6.5 and this one starts at 9.0, which leaves the 2.5 wide
        // opening where the stairs reach the deck.
        FenceLine("CatwalkFence_Right", new Vector3(9.0f, CatwalkY, 9.12f), new Vector3(10.9f, CatwalkY, 9.12f), 1);

        // ---- stairs between the ground floor and the catwalk deck ----
        // Visual steps climbing from floor to catwalk height; the ramp below
        // carries the walking collision.
        const int stairStepCount = 14;
        // 14 steps over 7.5 in z give a step depth of about 0.536, carrying the run from z 1.5 to
        // 9.
        const float stepDepth      = 7.5f / stairStepCount;
        const float stepRise       = CatwalkY / stairStepCount;
        for (int i = 0; i < stairStepCount; i++)
        {
            // Each tread is extended 0.02 past its depth so neighbouring steps overlap with no
            // visible gap.
            float z0 = 1.5f + i * stepDepth;
            float riserY = (i + 1) * stepRise;
            // The top of step i is at (i+1) * stepRise, so the last step's top lands exactly at
            // CatwalkY. The treads are only 0.08 thick and are not walk-flagged.
            Box("Stair_Step", new Vector3(6.5f, riserY - 0.08f, z0), new Vector3(9f, riserY, z0 + stepDepth + 0.02f),
                dark);
        }
        Box("Stair_StringerL", new Vector3(6.38f, -0.1f, 1.5f), new Vector3(6.5f, 0.2f, 1.7f), dark);

        // An invisible angled ramp collider carries movement up the stair run.
        var rampStart = new Vector3(7.75f, 0f, 1.5f);
        // x 7.75 is the middle of the 6.5..9 stair run.
        var rampEnd   = new Vector3(7.75f, CatwalkY, 9f);
        var rampDelta = rampEnd - rampStart;
        var rampGo    = new GameObject("Stair_Ramp");
        rampGo.transform.SetParent(_labT, false);
        // The collider's local z points up the slope and its local y is the slope's normal.
        rampGo.transform.localRotation   = Quaternion.LookRotation(
            rampDelta.normalized, Vector3.up);
        // The box is 0.1 thick. Shifting its centre 0.05 down along the slope normal puts its top
        // face on the line from rampStart to rampEnd.
        rampGo.transform.localPosition   = ((rampStart + rampEnd) * 0.5f) + rampGo.transform.localRotation *
            new Vector3(0f, -0.05f, 0f);
        rampGo.layer = _labStaticLayer;
        // 2.5 wide matches the stair width. The extra 0.3 length overhangs 0.15 at each end so the
        // ramp meets the floor and the deck without a gap.
        AddComp<BoxCollider>(rampGo).size = new Vector3(2.5f, 0.1f,
                                            rampDelta.magnitude + 0.3f);

        // Side stringers follow the ramp so it is easy to read.
        Bar("Stair_StringerSideL", rampStart + new Vector3(-1.25f, -0.15f, 0f),
            rampEnd + new Vector3(-1.25f, -0.15f, 0f), 0.25f, dark);
        Bar("Stair_StringerSideR", rampStart + new Vector3(1.25f,  -0.15f, 0f),
            rampEnd + new Vector3( 1.25f, -0.15f, 0f),0.25f,dark);

        // Fence along both sides of the stair run.
        FenceLine("StairFence_L", new Vector3(6.45f, 0f, 1.7f), new Vector3(6.45f, CatwalkY, 9f), 4);
        // The fences sit at x 6.45 and 9.05, 0.05 outside each edge of the stair run.
        FenceLine("StairFence_R", new Vector3(9.05f, 0f, 1.7f), new Vector3(9.05f,  CatwalkY, 9f), 4);
    }

    // ---------------------------------------------------------- doors ---

    /// <summary>
    /// Red blast doors along the back wall, one per door position, each with a
    /// frame, a handle and a lamp above it.
    /// </summary>
    private void BuildDoors()
    {
        var doorMat  = MatRedDoor();
        var frameMat = MatDarkMetal();
        var lampMat  = MatRedLamp();

        for (int i = 0; i < DoorBase.Length; i++)
        {
            var d = DoorBase[i];
            const float w = 1.5f, h = 2.4f;
            // The frame is 0.15 wider than the door on each side and above it, and runs back to
            // the wall.
            Box("Door_Frame", new Vector3(d.x - w * 0.5f - 0.15f, d.y, 11.9f),
                new Vector3(d.x + w * 0.5f + 0.15f, d.y + h + 0.15f, RoomDepth), frameMat);
            Box("Door", new Vector3(d.x - w * 0.5f, d.y, 11.84f), new Vector3(d.x + w * 0.5f, d.y + h, 11.92f), doorMat);
            // The handle sits on the door's front face at z 11.76..11.84, near its right edge.
            Box("Door_Handle", new Vector3(d.x + w * 0.5f - 0.32f, d.y + 1.05f, 11.76f),
                new Vector3(d.x + w * 0.5f - 0.12f, d.y + 1.12f, 11.84f), MatPipe());
            Box("Door_Lamp", new Vector3(d.x - 0.3f, d.y + h + 0.3f, 11.82f),
                new Vector3(d.x + 0.3f,  d.y + h + 0.45f, 11.98f), lampMat);
        }
    }

    // ---------------------------------------------------------- props: radioactive waste drums ---

    /// <summary>
    /// Scatters physics waste barrels over the floor and the catwalk.
    /// </summary>
    private void BuildProps()
    {
        // These are base points. MakeBarrel lifts each barrel so it rests on them, and the catwalk
        // entries use CatwalkY as their base.
        var points = new List<Vector3>
        {
            // Front-left corner.
            new(-9.7f, 0f,  1.6f),
            new(-8.7f, 0f,  2.3f),
            new(-10.2f, 0f, 0.7f),

            // Cluster near the back wall.
            new(3.6f, 0f, 10.6f),
            new(4.6f, 0f, 11f),
            new(4.1f, 0.97f,10.8f), // stacked on the pair

            // Side aisle and back corner.
            new(-9.6f, 0f, 10.9f),
            new( 10.2f, 0f, 2.4f),
            new( 10.2f, 0f, 3.4f),
            new(9.9f, 0f,  4.5f),

            // On the upper catwalk.
            new(-9.4f,  CatwalkY, 11f),
            new( 6f,  CatwalkY,  11.1f),
        };
        int n = 0;
        // Names follow list order, Barrel_0 upward.
        foreach (var p in points) MakeBarrel($"Barrel_{n++}", p);
    }

    /// <summary>
    /// One physics barrel: a cylinder with a convex mesh collider (box collider as
    /// fallback), a rigidbody with the configured mass, made interactable and
    /// carved out of the navigation mesh.
    /// </summary>
    private void MakeBarrel(string name, Vector3 baseLocal)
    {
        // A Unity cylinder primitive is 2 units tall, so scale y 0.475 gives 0.95 height. Lifting
        // by 0.485 leaves the bottom 0.01 above the base, and the stacked base at 0.97 sits 0.02
        // above two barrels below.
        var barrel = Prim(PrimitiveType.Cylinder, name, _labT,
            baseLocal + new Vector3(0f, 0.485f, 0f), new Vector3(0.68f, 0.475f, 0.68f), MatBarrel(), rot: Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        barrel.layer = _labDynLayer;
        var mc = AddComp<MeshCollider>(barrel);
        // A non-kinematic Rigidbody needs a convex MeshCollider.
        try { mc.sharedMesh = barrel.GetComponent<MeshFilter>().sharedMesh; mc.convex = true; }
        catch
        {
            // The failed mesh collider is removed first so only one collider remains. 1 by 2 by 1
            // is the cylinder primitive's local bounds, so the box matches the visible barrel
            // after scaling.
            UnityEngine.Object.DestroyImmediate(mc);
            AddComp<BoxCollider>(barrel).size = new Vector3(1f, 2f, 1f);
        }
        var rb = AddComp<Rigidbody>(barrel);
        // Mass never goes below 0.5, even when the configured value is zero or negative.
        rb.mass = Mathf.Max(0.5f, _labBarrelMass.Value);
        MakeInteractable(barrel, InteractableObject.Priority.Trap);
        AddCarve(barrel, Vector3.zero, new Vector3(1.3f, 4f, 1.3f));
        rb.drag = 0.2f;
        rb.angularDrag = 0.6f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
    }

    // ---------------------------------------------------------- safety railings ---

    /// <summary>
    /// Builds a yellow safety fence between two points as separate sections. Each
    /// section is its own rigidbody welded in place by an unbreakable FixedJoint,
    /// made interactable, recorded with its renderers and colliders in the rail
    /// list, and carved out of the navigation mesh.
    /// </summary>
    private void FenceLine(string name, Vector3 a, Vector3 b, int sections)
    {
        var yellow = MatYellow();
        // Zero or negative section counts still give one section.
        sections = Mathf.Max(1, sections);
        for (int i = 0; i < sections; i++)
        {
            var seg = new GameObject($"{name}_{i}");
            seg.transform.SetParent(_labT, false);
            // s and e are this section's ends, evenly spaced from a to b.
            Vector3 s = Vector3.Lerp(a, b, (float)i / sections);
            Vector3 e = Vector3.Lerp(a, b, (float)(i + 1) / sections);
            seg.transform.localPosition = (s + e) * 0.5f;
            seg.layer = _labDynLayer;
            Transform segT = seg.transform;
            // Adding local turns the fence-space points s and e into positions relative to the
            // section's midpoint.
            var local = -(s + e) * 0.5f;
            void Post(Vector3 localXZ)
                => Prim(PrimitiveType.Cube, "Post", segT, localXZ + local + new Vector3(0f, 0.57f,
                        0f),
                        new(0.09f, FenceHeight, 0.09f), yellow,
                        walk: true).layer = _labDynLayer;
            // Each section gets a post at its start, and only the last also gets one at its end,
            // so n sections have n+1 posts and shared joints are not doubled.
            Post(s);
            if (i == sections - 1) Post(e);
            foreach (float yo in new[] { FenceHeight, 0.572f })
                Bar("Rail", s + local + Vector3.up * yo, e + local + Vector3.up * yo, 0.5f * 0.15f,
                    yellow, true, segT).layer = _labDynLayer;

            // Rigid pinned rail: whole fence piece moves only as a unit.
            var rb = AddComp<Rigidbody>(seg);
            rb.mass = 4f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            MakeInteractable(seg, InteractableObject.Priority.Prop);
            // No connected body is set here, so the joint pins the section to the world. Infinite
            // break limits mean physics never breaks it.
            var j = AddComp<FixedJoint>(seg);
            j.breakForce = float.PositiveInfinity;
            j.breakTorque = float.PositiveInfinity;

            // Record everything the rail renders with and collides with.
            var rend = seg.GetComponentsInChildren<Renderer>(true);
            // The renderers and colliders are copied element by element into plain arrays for the
            // Rail record.
            var renderers = new Renderer[rend.Length];
            for (int ri = 0; ri < rend.Length; ri++) renderers[ri] = rend[ri];
            var col = seg.GetComponentsInChildren<Collider>(true);
            var cols = new Collider[col.Length];
            for (int ci = 0; ci < col.Length; ci++) cols[ci] = col[ci];
            _labRails.Add(new Rail { J = j, R = renderers, C = cols});

            // Navmesh carve sized to this section's own span.
            var delta = e - s;
            // The box reaches from 0.8 below the section midpoint up to FenceHeight + |dy| above
            // it, with 0.15 padding on each horizontal side. Sloped stair sections get the extra
            // height.
            AddCarve(seg, new Vector3(0f, (FenceHeight + Mathf.Abs(delta.y)) * 0.5f - 0.4f, 0f),
                     new Vector3(Mathf.Abs(delta.x) + 0.3f,
                                 FenceHeight + Mathf.Abs(delta.y) + 0.8f,
                                 Mathf.Abs(delta.z) + 0.3f));
        }
    }

    /// <summary>
    /// Warning signs, level tags, hazard stripes and vents on the walls.
    /// </summary>
    private void BuildSigns()
    {
        var neutral = MatStripes();

        // Caution sign on the back wall.
        const float zSign = 11.97f;
        Box("Sign_Caution", new Vector3(-2.0f, 5.55f, zSign-0.05f), new Vector3(-0.2f, 6.95f, zSign),
            MatSignYellow());
        AddText("CAUTION\n<size=80%>TOXIC\nWASTE</size>", new Vector3(-1.1f, 6.25f, zSign-0.08f), new Vector2(1.6f,
                1.25f), Vector3.back,
                new(0.05f, 0.05f, 0.05f));

        // ---- radioactive trefoil signs ----
        Panel("Sign_Radiation", new Vector3(5.3f, 6.4f, zSign-0.02f), new Vector2(1.6f, 1.6f), Vector3.back, MatTrefoil());
        Panel("Sign_RadiationBig", new Vector3(10.97f, 5.6f, 6.2f), new Vector2(2.4f, 2.4f), Vector3.left, MatTrefoil());
        Panel("Sign_RadiationLow", new Vector3(-10.97f, 1.9f, 6.8f), new Vector2(1.2f, 1.2f), Vector3.right,
            MatTrefoil());

        // Level tags with stripe plates.
        AddText("B1", new Vector3(-3.9f, 2.55f, zSign-0.02f), new Vector2(1.6f, 1f), Vector3.back,
                new(0.42f, 0.42f, 0.44f));
        Panel("Stripes_B1", new Vector3(-3.9f, 1.8f, zSign-0.02f), new Vector2(1.6f, 0.3f), Vector3.back,
              neutral);

        AddText("B2", new Vector3(7.6f, 7.4f, zSign-0.02f), new Vector2(1.6f, 1f), Vector3.back,
                new(0.42f, 0.42f, 0.44f));
        Panel("Stripes_B2", new Vector3(7.6f, 6.65f, zSign-0.02f), new Vector2(1.6f, 0.3f), Vector3.back,
              neutral);

        // Side wall plates so the warning reads from any approach.
        Panel("Stripes_Left", new Vector3(-10.97f, 1.2f, 2.6f), new Vector2(1.6f, 0.35f), Vector3.right, neutral);
        Panel("Stripes_Right", new Vector3(10.97f, 7.2f, 9.8f), new Vector2(2.2f, 0.35f), Vector3.left, neutral);

        // ---- exhaust vents on the back wall ----
        foreach (var v in new[] { new Vector3(-8.6f, 6.6f, 0f), new Vector3(-1.3f, 2.4f, 0f), new Vector3(9.3f, 2.5f,
                                  0f) })
            Panel("Vent", new Vector3(v.x, v.y, zSign-0.02f), new Vector2(1.1f, 1.1f), Vector3.back,
                  LabMat("vent", new Color(0.35f, 0.35f, 0.36f), 0.5f, 0.3f, null, LabTextures.Vent()));
    }

    // -------------------------------------------------------------- sign text ---

    /// <summary>
    /// Adds a bold TextMeshPro label facing out along the given wall normal,
    /// preferring a bold/black/heavy font among the loaded fonts. Skipped on failure.
    /// </summary>
    private void AddText(string text, Vector3 centre, Vector2 size, Vector3 normal, Color col)
    {
        try
        {
            // The first non-null font is kept, then replaced by each later one until a bold, black
            // or heavy name stops the loop. If none matches, the last font found remains. The
            // result is cached in _labFont, so later signs skip the search.
            if (_labFont == null)
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (f == null) continue;
                    _labFont = f;
                    var fn = (f.name ?? "").ToLowerInvariant();
                    if (fn.Contains("bold") || fn.Contains("black") || fn.Contains("heavy")) break;
                }
            // With no font loaded at all, the sign is left without text.
            if (_labFont == null) return;

            var go = new GameObject("Text");
            go.transform.SetParent(_labT, false);
            go.transform.localPosition = centre;
            // TextMeshPro reads from its -z side, so pointing local forward along -normal makes
            // the text face out of the wall.
            go.transform.localRotation = Quaternion.LookRotation(-normal, Vector3.up);
            var tmp = AddComp<TextMeshPro>(go);
            tmp.font = _labFont;
            tmp.richText = true;
            tmp.text = $"<b>{text}</b>";
            tmp.color = col;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.5f;
            tmp.fontSizeMax = 40f;
            // The negative spacing tightens the multi-line signs. Auto-sizing between 0.5 and 40
            // fits the text into the size box.
            tmp.lineSpacing = -20f;
            tmp.rectTransform.sizeDelta = size;
        }
        catch (Exception ex)
        {
            // Only this label is lost; the rest of the arena still builds.
            Log.Warning($"Labyrinth: sign text '{text}' skipped: {ex.Message}");
        }
    }

    // --------------------------------------------------------------- lights ---

    /// <summary>
    /// Ceiling lamp lights, a toxic-green light in the pit, a fill light, and a
    /// red lamp at each door.
    /// </summary>
    private void BuildLights()
    {
        // Returns null when the light cannot be created, so stored results such as _labPitLight
        // may be null.
        Light PointLight(string name, Vector3 pos, Color c, float range, float intensity)
        {
            try
            {
                var go = new GameObject(name);
                go.transform.SetParent(_labT, false);
                go.transform.localPosition = pos;
                var l = AddComp<Light>(go);
                l.type       = LightType.Point;
                l.color      = c;
                l.range      = range;
                l.intensity  = intensity;
                l.shadows    = LightShadows.None;
                // ForcePixel makes every point light render per pixel.
                l.renderMode = LightRenderMode.ForcePixel;
                return l;
            }
            catch (Exception ex)
            {
                Log.Warning($"Labyrinth: light '{name}' unavailable: {ex.Message}");
                return null;
            }
        }

        // Warm-white point light under each ceiling panel.
        foreach (var p in LightPanels)
            PointLight("Light_Ceiling", new Vector3(p.x, 8f , p.z), new Color(1.0f, 0.96f, 0.9f), 16f, 2.0f);

        // Toxic-green glow from the pit; kept so it can be re-dimmed at night.
        _labPitLight = PointLight("Light_Pit", new Vector3(1f, -.2f, 4.75f), new Color(0.35f,1f,0.15f), 11f, 4);

        // Soft directional fill light.
        try
        {
            var fillGo = new GameObject("Light_Fill");
            fillGo.transform.SetParent(_labT, false);
            // The fill light is pitched 50 degrees down.
            fillGo.transform.localRotation = Quaternion.Euler(50f, 0f, 0f);
            var fill = AddComp<Light>(fillGo);
            fill.type = LightType.Directional;
            fill.color = new Color(0.85f, 0.9f, 0.95f);
            fill.intensity = 0.45f;
            fill.shadows = LightShadows.None;
        }
        catch (Exception ex)
        {
            Log.Warning($"Labyrinth: fill light unavailable: {ex.Message}");
        }

        // One red light above each door.
        foreach (var d in DoorBase)
            PointLight("Light_Door", new Vector3(d.x, d.y + 2.6f, 11.1f), new(1.0f,0.12f,0.08f), 4.5f, 2);
    }
}
