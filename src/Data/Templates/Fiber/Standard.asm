<?xml version="1.0" encoding="utf-8"?>
<TriPlusIIMethodData>
  <WorkingMode>Fiber</WorkingMode>
  <MethodDescription>SPME fiber injection with the default values</MethodDescription>
</TriPlusIIMethodData>
