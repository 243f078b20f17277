<?xml version="1.0" encoding="utf-8"?>
<TriPlusIIMethodData>
  <WorkingMode>IT_EX</WorkingMode>
  <MethodDescription>ITEX trap injection with the default values</MethodDescription>
</TriPlusIIMethodData>
