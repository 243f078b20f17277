<?xml version="1.0" encoding="utf-8"?>
<TriPlusIIMethodData>
  <WorkingMode>Syringe</WorkingMode>
  <MethodDescription>Liquid injection with the default values</MethodDescription>
</TriPlusIIMethodData>
